namespace Replay.Common.Contracts.Win32Api
{
    /// <summary>
    /// Device I/O control codes, as CTL_CODE(device, function, method, access) computes them.
    /// </summary>
    public enum IOControlCode : uint
    {
        /// <summary>CTL_CODE(IOCTL_DISK_BASE, 0x003c, METHOD_BUFFERED, FILE_ANY_ACCESS).</summary>
        IoctlDiskGetAttributes = 0x000700F0,

        /// <summary>CTL_CODE(IOCTL_DISK_BASE, 0x003d, METHOD_BUFFERED, FILE_READ_ACCESS | FILE_WRITE_ACCESS).</summary>
        IoctlDiskSetAttributes = 0x0007C0F4,

        /// <summary>CTL_CODE(IOCTL_DISK_BASE, 0x0014, METHOD_BUFFERED, FILE_ANY_ACCESS).</summary>
        IoctlDiskGetDriveLayoutEx = 0x00070050,

        /// <summary>CTL_CODE(IOCTL_DISK_BASE, 0x0017, METHOD_BUFFERED, FILE_READ_ACCESS).</summary>
        IoctlDiskGetLengthInfo = 0x0007405C,

        /// <summary>CTL_CODE(IOCTL_STORAGE_BASE, 0x0500, METHOD_BUFFERED, FILE_ANY_ACCESS).</summary>
        IoctlStorageQueryProperty = 0x002D1400,

        /// <summary>CTL_CODE(IOCTL_DISK_BASE, 0x0028, METHOD_BUFFERED, FILE_ANY_ACCESS).</summary>
        IoctlDiskGetDriveGeometryEx = 0x000700A0,

        /// <summary>CTL_CODE(IOCTL_VOLUME_BASE, 0, METHOD_BUFFERED, FILE_ANY_ACCESS).</summary>
        IoctlVolumeGetVolumeDiskExtents = 0x00560000,

        /// <summary>CTL_CODE(IOCTL_VOLUME_BASE, 8, METHOD_BUFFERED, FILE_ANY_ACCESS).</summary>
        IoctlVolumeLogicalToPhysical = 0x00560020,

        /// <summary>CTL_CODE(IOCTL_VOLUME_BASE, 9, METHOD_BUFFERED, FILE_ANY_ACCESS).</summary>
        IoctlVolumePhysicalToLogical = 0x00560024,

        /// <summary>CTL_CODE(IOCTL_VOLUME_BASE, 14, METHOD_BUFFERED, FILE_ANY_ACCESS).</summary>
        IoctlVolumeGetGptAttributes = 0x00560038,

        /// <summary>CTL_CODE(FILE_DEVICE_FILE_SYSTEM, 25, METHOD_BUFFERED, FILE_ANY_ACCESS).</summary>
        FsctlGetNtfsVolumeData = 0x00090064,

        /// <summary>CTL_CODE(FILE_DEVICE_FILE_SYSTEM, 27, METHOD_NEITHER, FILE_ANY_ACCESS).</summary>
        FsctlGetVolumeBitmap = 0x0009006F,

        /// <summary>CTL_CODE(FILE_DEVICE_FILE_SYSTEM, 28, METHOD_NEITHER, FILE_ANY_ACCESS).</summary>
        FsctlGetRetrievalPointers = 0x00090073,

        /// <summary>CTL_CODE(FILE_DEVICE_FILE_SYSTEM, 32, METHOD_NEITHER, FILE_ANY_ACCESS).</summary>
        FsctlAllowExtendedDasdIo = 0x00090083,
    }
}
