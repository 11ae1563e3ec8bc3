using System.Runtime.InteropServices;

namespace Replay.Common.Contracts.Win32Api.NativeTypes.VhdApi
{
    /// <summary>
    /// EXPAND_VIRTUAL_DISK_PARAMETERS, version 1; NewSize lands at offset 8.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct ExpandVirtualDiskParameters
    {
        public uint Version;

        public ulong NewSize;
    }
}
