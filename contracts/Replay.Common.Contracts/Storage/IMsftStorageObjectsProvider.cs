/*
 * Contract for the storage management provider, which IMsftStorageObjectsProviderFactory hands
 * out. Reads walk from disks to partitions to volumes: GetAllDisks or a disk lookup, then
 * GetOnlinePartitionsOnDisk, then GetVolumesOnPartition. Most actions repeat methods declared on
 * IMsftDisk, IMsftPartition and IMsftVolume, but take the target object as their first parameter.
 */
using System.Collections.Generic;

namespace Replay.Common.Contracts.Storage
{
    /// <summary>
    /// Reads and changes disks, partitions and volumes through the Windows storage management API
    /// (root\Microsoft\Windows\Storage).
    /// </summary>
    public interface IMsftStorageObjectsProvider
    {
        IEnumerable<IMsftDisk> GetAllDisks();

        /// <summary>
        /// Looks up one disk by its DiskNumber.
        /// </summary>
        IMsftDisk GetDiskByNumber(uint diskNumber);

        IMsftDisk GetDiskByPhysicalPath(string physicalPath);

        IEnumerable<IMsftPartition> GetAllPartitions();

        /// <summary>
        /// Partitions marked bootable, across all disks.
        /// </summary>
        IEnumerable<IMsftPartition> GetBootablePartitions();

        IEnumerable<IMsftPartition> GetAllOnlinePartitions();

        IEnumerable<IMsftPartition> GetOnlinePartitionsOnDisk(IMsftDisk disk);

        IEnumerable<IMsftVolume> GetVolumesOnPartition(IMsftPartition partition);

        /// <summary>
        /// Same two overloads as IMsftDisk.CreatePartition, with the disk passed in.
        /// </summary>
        IMsftPartition CreatePartition(IMsftDisk disk, bool initialize, PartitionStyle partitionStyle, ulong size, bool useMaximumDiskSize, bool makeActive);

        IMsftPartition CreatePartition(IMsftDisk disk, ulong size);

        void InitializeDisk(IMsftDisk disk, PartitionStyle partitionStyle);

        void BringDiskOnline(IMsftDisk disk);

        void MakeDiskWritable(IMsftDisk disk);

        void RefreshDisk(IMsftDisk disk);

        void BringPartitionOnline(IMsftPartition partition);

        void AddPartitionAccessPath(IMsftPartition partition, string accessPath);

        void RemovePartitionAccessPath(IMsftPartition partition, string accessPath);

        string AssignPartitionDriveLetter(IMsftPartition partition);

        void DisablePartitionDefaultDriveLetter(IMsftPartition partition);

        void FormatVolume(IMsftVolume volume, string label);

        /// <summary>
        /// fileSystem is a name string, not the FileSystemType enum.
        /// </summary>
        void FormatVolume(IMsftVolume volume, string label, string fileSystem);

        IEnumerable<string> GetRemovableMediaMountPoints();
    }
}
