/*
 * Deletes an existing partition on a disk through the VDS wrapper. The constructor builds a
 * localized description from the area's size and drive letter, and running the change deletes the
 * area's volume and then refreshes the disk's storage metadata.
 */
namespace Replay.Common.Implementation.Storage.VdsWrapper.DiskChange
{
    using System;

    using Common.Implementation.Storage.VdsWrapper.DiskArea;
    using Common.Containers.Implementation.Buffers;
    using Replay.Localization.Base.Contracts;

    /// <summary>
    /// This diskchage deletes an existing partitiion
    /// </summary>
    public class VdsDeletePartitionDiskChange : VdsDiskChange
    {
        private PartitionDiskArea _area;

        internal VdsDeletePartitionDiskChange(IDiskMetadataVds disk, StorageServiceVds storageService, PartitionDiskArea area)
            : base(disk, storageService)
        {
            _area = area;
            Description = SafeFormatter.Format(StorageLocalization.Culture, StorageLocalization.DeletePartition, ByteCount.Format(area.Size), area.DriveLetter);
        }

        /// <summary>
        /// Runs the disk change.
        /// </summary>
        protected override void RunInternal()
        {
            VdsRunInternal();
        }

        private void VdsRunInternal()
        {
            // The cast comes before the try, so an area that is not a VdsPartitionDiskArea raises
            // an InvalidCastException that VdsErrors does not wrap.
            VdsPartitionDiskArea area = (VdsPartitionDiskArea)_area;

            IVdsVolume volume = area.Volume;
            try
            {
                volume.Delete(true);
                // The refresh runs only after a successful delete. A failure in either call is
                // wrapped by VdsErrors.
                Disk.RefreshStorageMetadata();
            }
            catch (Exception ex)
            {
                throw VdsErrors.CreateVdsException(ex);
            }
        }
    }
}
