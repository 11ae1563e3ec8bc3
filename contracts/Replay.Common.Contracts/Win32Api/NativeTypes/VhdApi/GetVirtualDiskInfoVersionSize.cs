using System.Runtime.InteropServices;

namespace Replay.Common.Contracts.Win32Api.NativeTypes.VhdApi
{
    /// <summary>
    /// GET_VIRTUAL_DISK_INFO asked for its Size member; the union starts at offset 8.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct GetVirtualDiskInfoVersionSize
    {
        public GetVirtualDiskInfoVersion Version;

        public GetVirtualDiskInfoSize Size;
    }
}
