/*
 * Parameters for compacting a virtual disk. Version holds 1 and Reserved stays zero, eight bytes
 * in all.
 */
using System.Runtime.InteropServices;

namespace Replay.Common.Contracts.Win32Api.NativeTypes.VhdApi
{
    /// <summary>
    /// COMPACT_VIRTUAL_DISK_PARAMETERS, version 1.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CompactVirtualDiskParameters
    {
        public uint Version;

        public uint Reserved;
    }
}
