/*
 * Contract for one disk of the Windows storage management API: MSFT_Disk properties, read-only
 * here, plus the disk actions. The ManagementObjectPath comes from IMsftObject, and GetPartitions
 * and GetFirstPartition lead on to IMsftPartition objects.
 */
using System.Collections.ObjectModel;

namespace Replay.Common.Contracts.Storage
{
    /// <summary>
    /// A disk as MSFT_Disk describes it, and the actions on it.
    /// </summary>
    public interface IMsftDisk : IMsftObject
    {
        uint DiskNumber { get; }
        ulong Size { get; }
        DiskBusType BusType { get; }
        string DiskId { get; }
        bool IsOffline { get; }
        /// <summary>
        /// A numeric code as MSFT_Disk reports it, read alongside IsOffline.
        /// </summary>
        ushort OfflineReason { get; }
        bool IsReadOnly { get; }
        string FriendlyName { get; }
        string Model { get; }
        string UniqueId { get; }
        string SerialNumber { get; }
        /// <summary>
        /// A string here, not System.Guid.
        /// </summary>
        string Guid { get; }
        string Location { get; }
        bool IsSystem { get; }
        uint Signature { get; }
        uint ScsiBus { get; }
        uint ScsiTargetId { get; }

        void Initialize(PartitionStyle partitionStyle);

        /// <summary>
        /// Short overload taking only a size; the one below can also initialize the disk with a
        /// partition style, take the whole disk and make the partition active.
        /// </summary>
        IMsftPartition CreatePartition(ulong size);

        IMsftPartition CreatePartition(bool initialize, PartitionStyle partitionStyle, ulong size, bool useMaximumDiskSize, bool makeActive);

        Collection<IMsftPartition> GetPartitions();

        IMsftPartition GetFirstPartition();

        void BringOnline();

        void MakeWritable();

        /// <summary>
        /// Re-reads the disk so the properties above reflect its current state.
        /// </summary>
        void Refresh();

        /// <summary>
        /// A MsftDiskSummary snapshot holding the disk's fields plus partition and volume lists.
        /// </summary>
        MsftDiskSummary GetDiskSummary();
    }
}
