/*
 * The wrapper stores nothing of its own beyond the wrapped volume and CsvVolumeInfo. Each property
 * is read from the wrapped object on every access and never cached. Its values therefore follow
 * whatever state the wrapped volume is in, including the state after Initialize. The win32
 * argument goes only to the base class.
 */
namespace Replay.Common.Implementation.Storage
{
    using System.Collections.Generic;
    using Replay.Common.Contracts.Metadata.Storage;
    using Replay.Common.Contracts.Storage;
    using Replay.Common.Contracts.Storage.Win32Api;
    using Replay.Common.Contracts.TevoLib;
    using Replay.Common.Contracts.Win32Api;

    /// <summary>
    /// A cluster shared volume: the volume as enumerated, with the CSV file system. Everything else
    /// is the enumerated volume's.
    /// </summary>
    public class CsvVolumeMetadata : VolumeMetadataBase
    {
        /// <summary>
        /// Source of every value except FileSystem; Initialize and cluster translation are passed
        /// to it as well.
        /// </summary>
        private readonly IVolumeMetadata _volumeMetadata;

        public CsvVolumeMetadata(IWin32 win32, IVolumeMetadata volumeMetadata, CsvVolumeInfo csvVolumeInfo)
            : base(win32)
        {
            _volumeMetadata = volumeMetadata;
            // Kept only for callers; no member of this class reads it.
            CsvVolumeInfo = csvVolumeInfo;
        }

        public CsvVolumeInfo CsvVolumeInfo { get; private set; }

        public override VolumeName Name => _volumeMetadata.Name;

        public override string DeviceName => _volumeMetadata.DeviceName;

        public override long SerialNumber => _volumeMetadata.SerialNumber;

        public override string PrimaryMountPoint => _volumeMetadata.PrimaryMountPoint;

        public override IEnumerable<string> AccessPaths => _volumeMetadata.AccessPaths;

        public override string Label => _volumeMetadata.Label;

        public override string DisplayName => _volumeMetadata.DisplayName;

        public override ulong Capacity => _volumeMetadata.Capacity;

        public override ulong FreeSpace => _volumeMetadata.FreeSpace;

        public override ulong AllocationUnitSize => _volumeMetadata.AllocationUnitSize;

        public override ulong RawPartitionTotalSize => _volumeMetadata.RawPartitionTotalSize;

        public override uint VolumeIndex => _volumeMetadata.VolumeIndex;

        /// <summary>
        /// The only member not taken from the wrapped volume; its own file system is never
        /// reported.
        /// </summary>
        public override FileSystemType FileSystem => FileSystemType.CsvFs;

        public override bool IsBoot => _volumeMetadata.IsBoot;

        public override bool IsSystem => _volumeMetadata.IsSystem;

        public override bool IsSimple => _volumeMetadata.IsSimple;

        public override bool IsNotSuitableForVss => _volumeMetadata.IsNotSuitableForVss;

        public override bool IsReadOnly => _volumeMetadata.IsReadOnly;

        public override bool HasBootIndicator => _volumeMetadata.HasBootIndicator;

        public override ICollection<IDiskMetadata> Disks => _volumeMetadata.Disks;

        public override IVolumeDiskExtents DiskExtents => _volumeMetadata.DiskExtents;

        public override void Initialize()
        {
            // Only the wrapped volume is initialized here; the base class's Initialize is not
            // called.
            _volumeMetadata.Initialize();
        }

        public override ICollection<LogicalToPhysicalMapping> TranslateLogicalRangeToPhysical(ulong clusterOffset, ulong clusterLength)
        {
            // Cluster numbers are in the wrapped volume's units, which match because
            // AllocationUnitSize is forwarded too.
            return _volumeMetadata.TranslateLogicalRangeToPhysical(clusterOffset, clusterLength);
        }
    }
}
