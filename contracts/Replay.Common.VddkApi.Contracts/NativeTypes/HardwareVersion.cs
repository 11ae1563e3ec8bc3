namespace Replay.Common.VddkApi.Contracts.NativeTypes
{
    /// <summary>
    /// The virtual hardware version a disk is created for (VIXDISKLIB_HWVERSION_*).
    /// </summary>
    public enum HardwareVersion
    {
        VirtualHardwareVersion7 = 7,
        VirtualHardwareVersion10 = 10
    }
}
