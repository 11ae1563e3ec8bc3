using System;

namespace Replay.Common.Contracts.Win32Api.NativeTypes
{
    /// <summary>
    /// DISK_ATTRIBUTE_* bits. A DWORDLONG natively, so the enum is 64-bit: SET_DISK_ATTRIBUTES and
    /// GET_DISK_ATTRIBUTES depend on that size.
    /// </summary>
    [Flags]
    public enum DiskAttributes : ulong
    {
        Offline = 0x1,
        ReadOnly = 0x2,
        DISK_ATTRIBUTE_OFFLINE = Offline,
        DISK_ATTRIBUTE_READ_ONLY = ReadOnly,
    }
}
