namespace Replay.Common.Contracts.WmiApi.BootConfiguration
{
    /// <summary>
    /// BCD element type numbers of device elements.
    /// </summary>
    public enum DeviceElementType : uint
    {
    }
}
