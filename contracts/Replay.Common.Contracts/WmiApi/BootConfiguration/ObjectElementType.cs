namespace Replay.Common.Contracts.WmiApi.BootConfiguration
{
    /// <summary>
    /// BCD element type numbers of object elements.
    /// </summary>
    public enum ObjectElementType : uint
    {
    }
}
