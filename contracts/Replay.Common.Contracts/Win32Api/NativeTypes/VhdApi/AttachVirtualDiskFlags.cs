using System;

namespace Replay.Common.Contracts.Win32Api.NativeTypes.VhdApi
{
    /// <summary>
    /// ATTACH_VIRTUAL_DISK_FLAG values of virtdisk.h.
    /// </summary>
    [Flags]
    public enum AttachVirtualDiskFlags : uint
    {
        AttachVirtualDiskFlagNone = 0,
        NoDriveLetter = 0x2,
    }
}
