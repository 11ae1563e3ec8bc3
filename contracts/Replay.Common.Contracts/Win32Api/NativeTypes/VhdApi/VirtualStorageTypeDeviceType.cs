namespace Replay.Common.Contracts.Win32Api.NativeTypes.VhdApi
{
    /// <summary>
    /// VIRTUAL_STORAGE_TYPE_DEVICE_* values of virtdisk.h.
    /// </summary>
    public enum VirtualStorageTypeDeviceType : uint
    {
        VirtualStorageTypeDeviceVHD = 2,
        VirtualStorageTypeDeviceVHDX = 3,
    }
}
