using System;

namespace Replay.Common.Contracts.Win32Api.NativeTypes.VhdApi
{
    /// <summary>
    /// CREATE_VIRTUAL_DISK_FLAG values; the fixed size is CREATE_VIRTUAL_DISK_FLAG_FULL_PHYSICAL_ALLOCATION.
    /// </summary>
    [Flags]
    public enum CreateVirtualDiskFlags : uint
    {
        CreateVirtualDiskFlagNone = 0,
        CreateVirtualDiskFlagFixedMaximumSize = 0x1,
    }
}
