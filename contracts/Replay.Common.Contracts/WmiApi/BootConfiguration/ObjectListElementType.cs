namespace Replay.Common.Contracts.WmiApi.BootConfiguration
{
    /// <summary>
    /// BCD element type numbers of object list elements.
    /// </summary>
    public enum ObjectListElementType : uint
    {
    }
}
