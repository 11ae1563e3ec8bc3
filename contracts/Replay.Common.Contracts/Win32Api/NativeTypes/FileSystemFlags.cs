using System;

namespace Replay.Common.Contracts.Win32Api.NativeTypes
{
    /// <summary>
    /// File system flags returned by GetVolumeInformation.
    /// </summary>
    [Flags]
    public enum FileSystemFlags : uint
    {
        ReadOnlyVolume = 0x00080000,
        SupportsTransactedDiskFileIo = 0x00200000,
    }
}
