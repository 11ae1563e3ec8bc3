using System.Runtime.InteropServices;

namespace Replay.Common.Contracts.Win32Api.NativeTypes
{
    /// <summary>
    /// The NTFS boot sector (512 bytes): the BIOS parameter block with the geometry (sectors per
    /// track at 0x18, heads at 0x1A), the NTFS fields, boot code and the 0xAA55 end marker.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct NtfsBootBlock
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public byte[] Jump;

        public ulong OemId;

        public ushort BytesPerSector;

        public byte SectorsPerCluster;

        public ushort ReservedSectors;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 5)]
        public byte[] Unused1;

        public byte MediaDescriptor;

        public ushort Unused2;

        public ushort SectorsPerTrack;

        public ushort Heads;

        public uint HiddenSectors;

        public ulong Unused3;

        public ulong TotalSectors;

        public ulong MftStartLcn;

        public ulong Mft2StartLcn;

        public uint ClustersPerFileRecord;

        public uint ClustersPerIndexBlock;

        public ulong VolumeSerialNumber;

        public uint Checksum;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 426)]
        public byte[] BootCode;

        public ushort EndOfSectorMarker;
    }
}
