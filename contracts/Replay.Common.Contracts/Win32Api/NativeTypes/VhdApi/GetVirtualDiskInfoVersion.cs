namespace Replay.Common.Contracts.Win32Api.NativeTypes.VhdApi
{
    /// <summary>
    /// GET_VIRTUAL_DISK_INFO_VERSION values of virtdisk.h.
    /// </summary>
    public enum GetVirtualDiskInfoVersion : uint
    {
        Size = 1,
        VirtualDiskId = 14,
    }
}
