namespace Replay.Common.Contracts.Win32Api.NativeTypes
{
    /// <summary>
    /// GetDriveType results; Win32_Volume and Win32_LogicalDisk DriveType use the same numbers.
    /// </summary>
    public enum DriveType
    {
        DRIVE_UNKNOWN = 0,
        DRIVE_NO_ROOT_DIR = 1,
        DRIVE_REMOVABLE = 2,
        DRIVE_FIXED = 3,
        DRIVE_REMOTE = 4,
        DRIVE_CDROM = 5,
        DRIVE_RAMDISK = 6
    }
}
