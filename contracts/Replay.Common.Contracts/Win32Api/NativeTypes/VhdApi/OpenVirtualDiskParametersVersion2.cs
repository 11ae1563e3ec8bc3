using System;
using System.Runtime.InteropServices;

namespace Replay.Common.Contracts.Win32Api.NativeTypes.VhdApi
{
    /// <summary>
    /// OPEN_VIRTUAL_DISK_PARAMETERS with Version2 of the union; the flags are Win32 BOOLs.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct OpenVirtualDiskParametersVersion2
    {
        public OpenVirtualDiskVersion Version;

        [MarshalAs(UnmanagedType.Bool)]
        public bool GetInfoOnly;

        [MarshalAs(UnmanagedType.Bool)]
        public bool ReadOnly;

        public Guid ResiliencyGuid;
    }
}
