using System;
using System.Runtime.InteropServices;

namespace Replay.Common.Contracts.Win32Api.NativeTypes.VhdApi
{
    /// <summary>
    /// VIRTUAL_STORAGE_TYPE: device type then vendor, 20 bytes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct VirtualStorageType
    {
        public VirtualStorageTypeDeviceType DeviceId;

        public Guid VendorId;
    }
}
