using System;

namespace Replay.Common.Contracts.Win32Api.NativeTypes
{
    /// <summary>
    /// FILE_ATTRIBUTE_* bits as GetFileAttributes returns them; CreateFile takes them with its FILE_FLAG_* bits.
    /// </summary>
    [Flags]
    public enum FileAttributes : uint
    {
        FILE_ATTRIBUTE_DIRECTORY = 0x10,
        Normal = 0x80,
        FileFlagBackupSemantics = 0x02000000,
        FileFlagNoBuffering = 0x20000000,
        FileFlagOverlapped = 0x40000000,
    }
}
