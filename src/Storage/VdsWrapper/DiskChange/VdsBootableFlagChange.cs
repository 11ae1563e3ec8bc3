namespace Replay.Common.Implementation.Storage.VdsWrapper.DiskChange
{
    using System;
    using Common.Implementation.Storage.VdsWrapper.DiskArea;
    using Replay.Localization.Base.Contracts;

    /// <summary>
    /// Sets the MBR active flag of a partition to the value its area of the wanted layout carries.
    /// The partition is either one a create change makes or one already on the disk. GPT disks have
    /// no such flag, so there the change does nothing.
    /// </summary>
    public class VdsBootableFlagChange : VdsDiskChange
    {
        private readonly PartitionDiskArea _area;
        private readonly VdsCreatePartitionDiskChange _createChange;

        /// <summary>For the partition createChange makes for area.</summary>
        internal VdsBootableFlagChange(IDiskMetadataVds disk, StorageServiceVds storageService, PartitionDiskArea area, VdsCreatePartitionDiskChange createChange)
            : base(disk, storageService)
        {
            _area = area;
            _createChange = createChange;
            Description = SafeFormatter.Format(StorageLocalization.Culture, StorageLocalization.ChangeBootableFlag, area.DriveLetter, area.Bootable);
        }

        /// <summary>For the partition of area already on the disk; createChange is null.</summary>
        internal VdsBootableFlagChange(IDiskMetadataVds disk, StorageServiceVds storageService, VdsCreatePartitionDiskChange createChange, PartitionDiskArea area)
            : this(disk, storageService, area, createChange)
        {
        }

        public PartitionDiskArea Area
        {
            get { return _area; }
        }

        protected override void RunInternal()
        {
            if (Disk.VdsDisk.PartitionStyle != Microsoft.Storage.Vds.PartitionStyle.Mbr)
            {
                return;
            }

            ulong offset = _createChange != null ? _createChange.PartitionOffset : _area.Offset;
            try
            {
                new AdvancedDisk(Disk.VdsDisk).ChangeAttributesMbr(offset, _area.Bootable);
                Disk.RefreshStorageMetadata();
            }
            catch (Exception ex)
            {
                throw VdsErrors.CreateVdsException(ex);
            }
        }
    }
}
