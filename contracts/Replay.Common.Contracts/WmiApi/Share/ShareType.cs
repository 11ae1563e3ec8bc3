namespace Replay.Common.Contracts.WmiApi.Share
{
    /// <summary>
    /// Win32_Share.Type numbers.
    /// </summary>
    public enum ShareType : uint
    {
        DiskDrive = 0,
        PrintQueue = 1,
        Device = 2,
        Ipc = 3,
        DiskDriveAdmin = 0x80000000,
        PrintQueueAdmin = 0x80000001,
        DeviceAdmin = 0x80000002,
        IpcAdmin = 0x80000003
    }
}
