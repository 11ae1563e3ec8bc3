using System.Runtime.InteropServices;

namespace Replay.Common.Contracts.Win32Api.NativeTypes.VhdApi
{
    /// <summary>
    /// The Size member of GET_VIRTUAL_DISK_INFO's union.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct GetVirtualDiskInfoSize
    {
        public ulong VirtualSize;

        public ulong PhysicalSize;

        public uint BlockSize;

        public uint SectorSize;
    }
}
