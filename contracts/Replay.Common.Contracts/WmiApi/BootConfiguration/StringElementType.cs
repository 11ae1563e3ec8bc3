namespace Replay.Common.Contracts.WmiApi.BootConfiguration
{
    /// <summary>
    /// BCD element type numbers of string elements.
    /// </summary>
    public enum StringElementType : uint
    {
    }
}
