namespace Replay.Common.Implementation.Storage.VdsWrapper.DiskChange
{
    using System;
    using Common.Containers.Implementation.Buffers;
    using Common.Implementation.Storage.VdsWrapper.DiskArea;
    using Replay.Localization.Base.Contracts;

    /// <summary>
    /// Creates a partition (and its volume) for a partition area of the wanted layout, aligned to
    /// 1 MiB inside the area.
    /// </summary>
    public class VdsCreatePartitionDiskChange : VdsDiskChange
    {
        private const uint PartitionAlignment = 0x100000;

        private readonly PartitionDiskArea _area;
        private readonly IAdvancedDiskFactory _advancedDiskFactory;

        internal VdsCreatePartitionDiskChange(IDiskMetadataVds disk, StorageServiceVds storageService, PartitionDiskArea area, IAdvancedDiskFactory advancedDiskFactory)
            : base(disk, storageService)
        {
            _area = area;
            _advancedDiskFactory = advancedDiskFactory;
            Description = SafeFormatter.Format(StorageLocalization.Culture, StorageLocalization.CreatePartition, ByteCount.Format(area.Size), area.Offset);
        }

        /// <summary>Where the partition was made, once the change has run.</summary>
        public ulong PartitionOffset { get; private set; }

        public Guid VolumeId { get; private set; }

        protected override void RunInternal()
        {
            ulong offset;
            ulong length;
            DiskMetadataVds.ComputePartitionDimensions(_area, _area.Size, PartitionAlignment, out offset, out length);

            IAdvancedDisk advancedDisk = _advancedDiskFactory.Create(Disk.VdsDisk);
            try
            {
                Microsoft.Storage.Vds.Async op = Disk.VdsDisk.PartitionStyle == Microsoft.Storage.Vds.PartitionStyle.Gpt
                    ? advancedDisk.BeginCreatePartitionGpt(offset, length, PartitionAlignment, 0, GptPartitionType.PartitionBasicData, Guid.Empty, null, null)
                    : advancedDisk.BeginCreatePartitionMbr(offset, length, PartitionAlignment, (byte)Contracts.Win32Api.NativeTypes.PartitionType.Ntfs, _area.Bootable, null, null);
                op.AsyncWaitHandle.WaitOne();

                IVdsPartition partition;
                Guid volumeId;
                advancedDisk.EndCreatePartition(op, out partition, out volumeId);
                PartitionOffset = partition != null ? partition.Offset : offset;
                VolumeId = volumeId;
                Disk.RefreshStorageMetadata();
            }
            catch (Exception ex)
            {
                throw VdsErrors.CreateVdsException(ex);
            }
        }
    }
}
