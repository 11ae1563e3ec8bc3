namespace Replay.Common.Implementation.Win32Api.NativeTypes
{
    using System;

    /// <summary>
    /// FILE_ATTRIBUTE_* bits of a directory entry (WIN32_FIND_DATA.dwFileAttributes).
    /// </summary>
    [Flags]
    public enum FileAttributeFlags : uint
    {
        Directory = 0x10,
    }
}
