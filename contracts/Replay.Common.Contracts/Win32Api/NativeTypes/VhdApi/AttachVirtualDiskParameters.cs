/*
 * Parameters for attaching a virtual disk; Version must be set to AttachVirtualDiskVersion1.
 */
using System.Runtime.InteropServices;

namespace Replay.Common.Contracts.Win32Api.NativeTypes.VhdApi
{
    /// <summary>
    /// ATTACH_VIRTUAL_DISK_PARAMETERS, version 1.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct AttachVirtualDiskParameters
    {
        public AttachVirtualDiskVersion Version;

        /// <summary>
        /// The reserved field of version 1, kept at zero.
        /// </summary>
        public uint Reserved;
    }
}
