namespace Replay.Common.Contracts.WmiApi.BootConfiguration
{
    /// <summary>
    /// BCD element type numbers of integer elements.
    /// </summary>
    public enum IntegerElementType : uint
    {
    }
}
