/*
 * Receives the NTFS volume figures that FSCTL_GET_NTFS_VOLUME_DATA writes, field for field in
 * native order.
 */
using System.Runtime.InteropServices;

namespace Replay.Common.Contracts.Win32Api.NativeTypes
{
    /// <summary>
    /// NTFS_VOLUME_DATA_BUFFER as FSCTL_GET_NTFS_VOLUME_DATA returns it (96 bytes).
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct NtfsVolumeDataBuffer
    {
        public long VolumeSerialNumber;
        public long NumberSectors;
        public long TotalClusters;
        public long FreeClusters;
        public long TotalReserved;
        public uint BytesPerSector;
        public uint BytesPerCluster;
        public uint BytesPerFileRecordSegment;
        public uint ClustersPerFileRecordSegment;
        public long MftValidDataLength;
        /// <summary>
        /// MFT positions are logical cluster numbers, so multiply by BytesPerCluster to get a byte
        /// offset. For example, LCN 786432 × 4096 = 3221225472.
        /// </summary>
        public long MftStartLcn;
        public long Mft2StartLcn;
        public long MftZoneStart;
        public long MftZoneEnd;
    }
}
