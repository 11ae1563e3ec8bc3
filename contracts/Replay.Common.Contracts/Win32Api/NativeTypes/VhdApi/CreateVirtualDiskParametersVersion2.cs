/*
 * Describes a new virtual disk for the version 2 create call: its size, block and sector sizes, an
 * optional parent or source, and their storage types.
 */
using System;
using System.Runtime.InteropServices;

namespace Replay.Common.Contracts.Win32Api.NativeTypes.VhdApi
{
    /// <summary>
    /// CREATE_VIRTUAL_DISK_PARAMETERS with Version2 of the union, which starts at offset 8.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct CreateVirtualDiskParametersVersion2
    {
        public CreateVirtualDiskVersion Version;

        /// <summary>
        /// Padding that moves UniqueId to offset 8, where the native union begins.
        /// </summary>
        private uint _unionAlignment;

        public Guid UniqueId;

        public ulong MaximumSize;

        public uint BlockSizeInBytes;

        public uint SectorSizeInBytes;

        /// <summary>
        /// Adds the physical sector size, which the version 1 layout lacks.
        /// </summary>
        public uint PhysicalSectorSizeInBytes;

        /// <summary>
        /// Both paths are marshaled as pointers to UTF-16 strings; a null string passes a null
        /// pointer.
        /// </summary>
        [MarshalAs(UnmanagedType.LPWStr)]
        public string ParentPath;

        [MarshalAs(UnmanagedType.LPWStr)]
        public string SourcePath;

        public OpenVirtualDiskFlags OpenFlags;

        public VirtualStorageType ParentVirtualStorageType;

        public VirtualStorageType SourceVirtualStorageType;

        public Guid ResiliencyGuid;
    }
}
