using System.Runtime.InteropServices;

namespace Replay.Common.Contracts.Win32Api.NativeTypes.VhdApi
{
    /// <summary>
    /// OPEN_VIRTUAL_DISK_PARAMETERS with Version1 of the union: the depth of layers opened for
    /// read/write.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct OpenVirtualDiskParametersVersion1
    {
        public OpenVirtualDiskVersion Version;

        public uint RWDepth;
    }
}
