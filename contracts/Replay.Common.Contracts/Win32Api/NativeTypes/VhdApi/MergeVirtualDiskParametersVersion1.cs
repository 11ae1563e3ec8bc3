using System.Runtime.InteropServices;

namespace Replay.Common.Contracts.Win32Api.NativeTypes.VhdApi
{
    /// <summary>
    /// MERGE_VIRTUAL_DISK_PARAMETERS with Version1 of the union.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MergeVirtualDiskParametersVersion1
    {
        public uint Version;

        public uint MergeDepth;
    }
}
