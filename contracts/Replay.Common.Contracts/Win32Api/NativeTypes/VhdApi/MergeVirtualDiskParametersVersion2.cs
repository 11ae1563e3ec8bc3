using System.Runtime.InteropServices;

namespace Replay.Common.Contracts.Win32Api.NativeTypes.VhdApi
{
    /// <summary>
    /// MERGE_VIRTUAL_DISK_PARAMETERS with Version2 of the union.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MergeVirtualDiskParametersVersion2
    {
        public uint Version;

        public uint MergeSourceDepth;

        public uint MergeTargetDepth;
    }
}
