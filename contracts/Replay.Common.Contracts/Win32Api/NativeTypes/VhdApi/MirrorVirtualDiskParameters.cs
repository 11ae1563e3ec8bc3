using System.Runtime.InteropServices;

namespace Replay.Common.Contracts.Win32Api.NativeTypes.VhdApi
{
    /// <summary>
    /// MIRROR_VIRTUAL_DISK_PARAMETERS, version 1; the path pointer follows Version at pointer
    /// alignment.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct MirrorVirtualDiskParameters
    {
        public uint Version;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string MirrorVirtualDiskPath;
    }
}
