namespace Replay.Common.Contracts.Storage
{
    /// <summary>
    /// The drive type of a volume, numbered as MSFT_Volume.DriveType and Win32_Volume.DriveType
    /// number it.
    /// </summary>
    public enum VolumeDriveType : uint
    {
        Unknown = 0,
        InvalidRootPath = 1,
        Removable = 2,
        Fixed = 3,
        Remote = 4,
        CDRom = 5,
        RamDisk = 6
    }
}
