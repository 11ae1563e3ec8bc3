namespace Replay.Common.Contracts.WmiApi.BootConfiguration
{
    /// <summary>
    /// BCD element type numbers of boolean elements.
    /// </summary>
    public enum BooleanElementType : uint
    {
    }
}
