using System;
using System.Runtime.InteropServices;

namespace Replay.Common.Contracts.Win32Api.NativeTypes.VhdApi
{
    /// <summary>
    /// CREATE_VIRTUAL_DISK_PARAMETERS with Version1 of the union. The union holds 64-bit members,
    /// so it starts at offset 8: UniqueId 8, MaximumSize 24, BlockSizeInBytes 32,
    /// SectorSizeInBytes 36, ParentPath 40.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct CreateVirtualDiskParametersVersion1
    {
        public CreateVirtualDiskVersion Version;

        private uint _unionAlignment;

        public Guid UniqueId;

        public ulong MaximumSize;

        public uint BlockSizeInBytes;

        public uint SectorSizeInBytes;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string ParentPath;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string SourcePath;
    }
}
