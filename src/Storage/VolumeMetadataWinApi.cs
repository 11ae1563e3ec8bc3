namespace Replay.Common.Implementation.Storage
{
    #region

    using System;
    using System.Collections.Generic;
    using System.Linq;

    using Localization;

    using Logging;

    using Replay.Common.Contracts.Metadata.Storage;
    using Replay.Common.Contracts.Storage;
    using Replay.Common.Contracts.Storage.Win32Api;
    using Replay.Common.Contracts.Win32Api;
    using Replay.Common.Contracts.Win32Api.NativeTypes;
    using Replay.Common.Implementation.Storage.WinApiWrapper;
    using Replay.Localization.Base.Contracts;

    #endregion

    public class VolumeMetadataWinApi : VolumeMetadataBase
    {
        #region Fields

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly ILogicalToPhysicalTranslatorFactory _logicalToPhysicalTranslatorFactory;

        private readonly IStorageMetadata _storageMetadata;

        private readonly uint _volumeIndex;

        private readonly IWinApiVolume _winApiVolume;

        private List<IDiskMetadata> _disks;

        private VolumeName _name;
        #endregion

        [System.Diagnostics.CodeAnalysis.SuppressMessage(
            "Microsoft.Usage",
            "CA2214:DoNotCallOverridableMethodsInConstructors",
            Justification = "This is OK; DisplayName is overridden here, and doesn't get overridden in subclasses")]
        public VolumeMetadataWinApi(
            IWinApiVolume winApiVolume,
            IStorageMetadata storageMetadata,
            IWin32 win32,
            uint volumeIndex)
            : base(win32)
        {
            this._winApiVolume = winApiVolume;
            this._storageMetadata = storageMetadata;
            this._volumeIndex = volumeIndex;
            if (winApiVolume != null && (!string.IsNullOrEmpty(winApiVolume.Label) || !string.IsNullOrEmpty(winApiVolume.PrimaryMountPoint)))
            {
                this._name = new VolumeName(winApiVolume.Name, this.DisplayName);
            }
            else
            {
                this._name = new VolumeName(this._winApiVolume.Name);
            }
            this._logicalToPhysicalTranslatorFactory = new LogicalToPhysicalTranslatorFactory(null);
        }
        public override VolumeName Name
        {
            get
            {
                return this._name;
            }
        }

        public override string DeviceName
        {
            get
            {
                return this._winApiVolume.DeviceName;
            }
        }

        public override long SerialNumber
        {
            get { return this._winApiVolume.SerialNumber; }
        }

        public override string PrimaryMountPoint
        {
            get
            {
                return this._winApiVolume.PrimaryMountPoint;
            }
        }

        public override IEnumerable<string> AccessPaths
        {
            get
            {
                return this._winApiVolume.AccessPaths;
            }
        }

        public override string Label
        {
            get
            {
                return this._winApiVolume.Label;
            }
        }

        public override string DisplayName
        {
            get
            {
                if (!string.IsNullOrEmpty(this._winApiVolume.PrimaryMountPoint))
                {
                    return this._winApiVolume.PrimaryMountPoint;
                }
                if (!string.IsNullOrEmpty(this._winApiVolume.Label))
                {
                    return SafeFormatter.Format(StorageLocalization.Culture, StorageLocalization.VolumeLabeled, this._winApiVolume.Label);
                }
                return SafeFormatter.Format(StorageLocalization.Culture, StorageLocalization.Volume, Name.GuidName);
            }
        }

        public override ulong Capacity
        {
            get
            {
                return this._winApiVolume.Capacity;
            }
        }

        public override ulong FreeSpace
        {
            get
            {
                return this._winApiVolume.FreeSpace;
            }
        }

        public override ulong AllocationUnitSize
        {
            get
            {
                return this._winApiVolume.AllocationUnitSize;
            }
        }

        public override uint VolumeIndex
        {
            get
            {
                return this._volumeIndex;
            }
        }

        public override FileSystemType FileSystem
        {
            get
            {
                switch (this._winApiVolume.FileSystemType)
                {
                    case Microsoft.Storage.Vds.FileSystemType.FAT:
                        return FileSystemType.Fat;

                    case Microsoft.Storage.Vds.FileSystemType.NTFS:
                        return FileSystemType.Ntfs;

                    case Microsoft.Storage.Vds.FileSystemType.ReFS:
                        return FileSystemType.ReFS;

                    case Microsoft.Storage.Vds.FileSystemType.FAT32:
                        return FileSystemType.Fat32;

                    default:
                        return FileSystemType.Unknown;
                }
            }
        }

        public override bool IsBoot
        {
            get
            {
                return this._winApiVolume.IsBoot;
            }
        }

        public override bool IsSystem
        {
            get
            {
                return this._winApiVolume.IsSystem;
            }
        }

        public override bool IsSimple
        {
            get
            {
                return this._winApiVolume.IsSimple;
            }
        }

        public override bool IsReadOnly
        {
            get
            {
                return this._winApiVolume.ReadOnly || this.Disks.Any(d => d.IsReadOnly);
            }
        }

        public override IVolumeDiskExtents DiskExtents
        {
            get
            {
                return this._winApiVolume.DiskExtents;
            }
        }

        public bool IsMount
        {
            get
            {
                return this._winApiVolume.IsMount;
            }
        }

        public override ICollection<IDiskMetadata> Disks
        {
            get
            {
                return this._disks.AsReadOnly();
            }
        }

        public IWinApiVolume WinApiVolume
        {
            get
            {
                return this._winApiVolume;
            }
        }

        public override bool HasBootIndicator
        {
            get
            {
                return this._winApiVolume.HasBootIndicator;
            }
        }

        public override void Initialize()
        {
            base.Initialize();
            this.BuildDisksList();
        }

        public override ICollection<LogicalToPhysicalMapping> TranslateLogicalRangeToPhysical(
            ulong clusterOffset,
            ulong clusterLength)
        {
            if (this._winApiVolume.IsSimple)
            {
                return new List<LogicalToPhysicalMapping> { this.TranslateLogicalRangeToPhysicalSimple(clusterOffset, clusterLength) };
            }
            try
            {
                return this.TranslateLogicalRangeToPhysicalByOffsetMapping(clusterOffset, clusterLength);
            }
            catch (Win32ApiFailedException e)
            {
                _logger.DebugException(e, "IOCTL_VOLUME_PHYSICAL_TO_LOGICAL call fail. Looks like the given physical disk number and physical offset do not belong to the volume or they are taken from RAID parity data.");
                return this.TranslateLogicalRangeToPhysicalComplex(clusterOffset, clusterLength);
            }
        }

        protected override ulong GetRawPartitionTotalSize()
        {
            return this._winApiVolume.PartitionTotalSize;
        }

        private void BuildDisksList()
        {
            this._disks = new List<IDiskMetadata>();
            foreach (IDiskMetadata diskMetadata in this._storageMetadata.Disks)
            {
                if (this._winApiVolume.DisksNumbers.Contains(diskMetadata.Number))
                this._disks.Add(diskMetadata);
            }
        }

        private LogicalToPhysicalMapping TranslateLogicalRangeToPhysicalSimple(ulong clusterOffset, ulong clusterLength)
        {
            IDiskExtent diskExtent = this._winApiVolume.DiskExtents.DiskExtents.Single();
            IDiskMetadata disk = this._storageMetadata.Disks.Single(d => d.Number == diskExtent.DiskNumber);

            ulong diskOffsetInSectors = diskExtent.StartingOffset / disk.BytesPerSector;

            if (disk.BytesPerSector > this._winApiVolume.AllocationUnitSize)
            {
                throw new NotSupportedException(
                    SafeFormatter.Format(
                        StorageLocalization.Culture,
                        StorageLocalization.VolumeClusterSizeIsSmallerThanDiskSectorSize,
                        this._winApiVolume.AllocationUnitSize,
                        disk.BytesPerSector));
            }
            ulong sectorsPerCluster = this._winApiVolume.AllocationUnitSize / disk.BytesPerSector;

            ulong phySectorOffset = (diskOffsetInSectors + (clusterOffset * sectorsPerCluster));

            return new LogicalToPhysicalMapping
            {
                DiskNumber = disk.Number,
                LogicalClusterOffset = clusterOffset,
                LogicalClusterLength = clusterLength,
                PhysicalSectorOffset = phySectorOffset
            };
        }

        private ICollection<LogicalToPhysicalMapping> TranslateLogicalRangeToPhysicalByOffsetMapping(
            ulong clusterOffset,
            ulong clusterLength)
        {
            ICollection<LogicalToPhysicalMapping> offsetsMapping = this.GetLogicalToPhysicalMapping();
            ulong virtualTotalClustersNumber = (this.RawPartitionTotalSize + this.AllocationUnitSize - 1) / this.AllocationUnitSize;
            
            if (clusterOffset == 0 && clusterLength == virtualTotalClustersNumber)
            {
                return offsetsMapping;
            }

            ILogicalToPhysicalTranslator translator = this._logicalToPhysicalTranslatorFactory.Create(
                volume: null,
                disks: this.Disks,
                volumeMappings: offsetsMapping,
                volumeAllocationUnitSize: (uint)this.AllocationUnitSize);

            return translator.TranslateLogicalRangeToPhysical(clusterOffset, clusterLength);
        }

        private ICollection<LogicalToPhysicalMapping> GetLogicalToPhysicalMapping()
        {
            var offsetMapping = new List<LogicalToPhysicalMapping>();

            foreach (IDiskExtent extent in this._winApiVolume.DiskExtents.DiskExtents)
            {
                var physicalOffset = new VolumePhysicalOffset { Offset = extent.StartingOffset, DiskNumber = extent.DiskNumber };
                VolumeLogicalOffset logicalOffset = this._winApiVolume.GetVolumeLogicalOffsets(physicalOffset);

                IDiskMetadata disk = this._storageMetadata.Disks.Single(d => d.Number == extent.DiskNumber);

                offsetMapping.Add(
                    new LogicalToPhysicalMapping
                    {
                        DiskNumber = extent.DiskNumber,
                        LogicalClusterLength = extent.ExtentLength / this._winApiVolume.AllocationUnitSize,
                        LogicalClusterOffset = logicalOffset.LogicalOffset / this._winApiVolume.AllocationUnitSize,
                        PhysicalSectorOffset = extent.StartingOffset / disk.BytesPerSector
                    });
            }

            return offsetMapping;
        }

        private ICollection<LogicalToPhysicalMapping> TranslateLogicalRangeToPhysicalComplex(ulong clusterOffset, ulong clusterLength)
        {
            var result = new List<LogicalToPhysicalMapping>();

            var logicalOffset = new VolumeLogicalOffset
            {
                LogicalOffset = clusterOffset * this._winApiVolume.AllocationUnitSize
            };

            IVolumePhysicalOffsets physicalOffsets = this._winApiVolume.TranslateLogicalRangeToPhysical(logicalOffset);

            foreach (VolumePhysicalOffset physicalOffset in physicalOffsets.PhysicalOffsets)
            {
                IDiskMetadata disk = this._storageMetadata.Disks.Single(d => d.Number == physicalOffset.DiskNumber);

                ulong diskSectorOffset = physicalOffset.Offset / disk.BytesPerSector;

                result.Add(
                    new LogicalToPhysicalMapping
                    {
                        DiskNumber = disk.Number,
                        LogicalClusterLength = clusterLength,
                        LogicalClusterOffset = clusterOffset,
                        PhysicalSectorOffset = diskSectorOffset
                    });
            }

            return result;
        }
    }
}
