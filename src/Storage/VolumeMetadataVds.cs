/*
 * Describes a volume through a Virtual Disk Service volume object: most properties read straight
 * through to IVdsVolume, while the name, serial number, index and primary mount point are fixed in
 * the constructor. Three Lazy fields put off the simple-volume check, the grouping of extents by
 * disk and the Win32 disk-extent query until first use, then keep their first result. Disks and
 * IsReadOnly resolve extent disk ids against the shared IStorageMetadata.
 * TranslateLogicalRangeToPhysical depends on IsSimpleVolume having confirmed one plex with one
 * extent before it turns a cluster range into a disk sector offset.
 */
#define CODE_ANALYSIS

using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;

using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Storage;
using Replay.Common.Contracts.Storage.Win32Api;
using Replay.Common.Contracts.Win32Api;
using Replay.Common.Implementation.Storage.VdsWrapper;
using Replay.Logging;

using Replay.Localization.Base.Contracts;

namespace Replay.Common.Implementation.Storage
{
    public class VolumeMetadataVds : VolumeMetadataBase, IVolumeMetadataVds, IVolumeMetadata
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Computed once, on first use, by IsSimpleVolume; both IsSimple and
        /// TranslateLogicalRangeToPhysical read it.
        /// </summary>
        private readonly Lazy<bool> _isSimpleVolume;
        /// <summary>
        /// Extents grouped by disk id, built on first use by GetExtentsByDisk and read only by the
        /// simple-volume translation.
        /// </summary>
        private readonly Lazy<Dictionary<Guid, List<IVdsDiskExtent>>> _volumeExtentsByDisk;
        private readonly Lazy<IVolumeDiskExtents> _diskExtents;
        /// <summary>
        /// The serial number and index come from the constructor arguments and are not read back
        /// from the VDS volume.
        /// </summary>
        private readonly long _volumeSerialNumber;
        private readonly VolumeName _name;
        private readonly string _primaryMountPoint;
        private readonly uint _volumeIndex;

        [SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors", Justification = "This is OK; DisplayName is overridden here, and doesn't get overridden in subclasses")]
        public VolumeMetadataVds(
                IStorageMetadata storageMetadata,
                IWin32 win32,
                IVdsVolume volume,
                VolumeName volumeName,
                long serialNumber,
                uint volumeIndex)
                : base(win32)
        {
            StorageMetadata = storageMetadata;
            VdsVolume = volume;
            _volumeIndex = volumeIndex;

            // With no access paths the mount point stays null, so DisplayName falls through to the
            // label or the GUID name.
            if (VdsVolume.AccessPaths != null && VdsVolume.AccessPaths.Count > 0)
            {
                // The shortest path wins, e.g. "D:\" over "C:\mnt\data\"; on equal lengths OrderBy
                // keeps the first one in VDS order.
                _primaryMountPoint = VdsVolume.AccessPaths.OrderBy(accessPath => accessPath.Length).First();
            }

            _isSimpleVolume = new Lazy<bool>(IsSimpleVolume);
            _volumeExtentsByDisk = new Lazy<Dictionary<Guid, List<IVdsDiskExtent>>>(GetExtentsByDisk);
            _volumeSerialNumber = serialNumber;

            _name = volumeName;

            // This must run after _primaryMountPoint and _name are set, because DisplayName reads
            // PrimaryMountPoint and Name.GuidName; a null name stays null.
            if (_name != null && string.IsNullOrEmpty(_name.DisplayName) == true)
            {
                _name = new VolumeName(_name.GuidName, DisplayName);
            }

            // The Win32 disk-extent query runs only when DiskExtents is first read, and only that
            // once.
            _diskExtents = new Lazy<IVolumeDiskExtents>(() => Win32.GetVolumeDiskExtents(Name.GuidName));
        }

        public IStorageMetadata StorageMetadata { get; private set; }

        public virtual IVdsVolume VdsVolume { get; private set; }

        public override VolumeName Name
        {
            get
            {
                return _name;
            }
        }

        public override string DeviceName
        {
            get
            {
                return VdsVolume.DeviceName;
            }
        }

        public override long SerialNumber
        {
            get
            {
                return _volumeSerialNumber;
            }
        }

        public override string PrimaryMountPoint
        {
            get
            {
                return _primaryMountPoint;
            }
        }

        public override IEnumerable<string> AccessPaths
        {
            get
            {
                return VdsVolume.AccessPaths;
            }
        }

        public override string Label
        {
            get
            {
                return VdsVolume.Label;
            }
        }

        public override string DisplayName
        {
            get
            {
                // Order of preference: the primary mount point, then a localized string with the
                // label, then a localized string with the volume GUID name.
                if (string.IsNullOrEmpty(PrimaryMountPoint) == false)
                {
                    return PrimaryMountPoint;
                }
                else if (string.IsNullOrEmpty(VdsVolume.Label) == false)
                {
                    return SafeFormatter.Format(StorageLocalization.Culture, StorageLocalization.VolumeLabeled, VdsVolume.Label);
                }

                return SafeFormatter.Format(StorageLocalization.Culture, StorageLocalization.Volume, Name.GuidName);
            }
        }

        public override ulong Capacity
        {
            get
            {
                // Bytes from allocation units, e.g. 4096-byte clusters × 262,144 units give
                // 1,073,741,824 bytes; both values are read from VDS on each access.
                return VdsVolume.AllocationUnitSize * VdsVolume.TotalAllocationUnits;
            }
        }

        public override ulong FreeSpace
        {
            get
            {
                // The same product as Capacity, taken over the available units instead of the
                // total.
                return VdsVolume.AllocationUnitSize * VdsVolume.AvailableAllocationUnits;
            }
        }

        public override ulong AllocationUnitSize
        {
            get
            {
                return VdsVolume.AllocationUnitSize;
            }
        }

        public override uint VolumeIndex
        {
            get
            {
                return _volumeIndex;
            }
        }

        public override FileSystemType FileSystem
        {
            get
            {
                // Only the four VDS types listed map across; any other type reports Unknown.
                switch (VdsVolume.FileSystemType)
                {
                    case Microsoft.Storage.Vds.FileSystemType.ReFS:
                        return FileSystemType.ReFS;
                    case Microsoft.Storage.Vds.FileSystemType.Ntfs:
                        return FileSystemType.NTFS;
                    case Microsoft.Storage.Vds.FileSystemType.Fat:
                        return FileSystemType.FAT;
                    case Microsoft.Storage.Vds.FileSystemType.Fat32:
                        return FileSystemType.FAT32;
                    default:
                        return FileSystemType.Unknown;
                }
            }
        }

        public override bool IsBoot
        {
            get
            {
                // A bit test on the VDS flag mask, so other flags set alongside BootVolume do not
                // change the result.
                return (VdsVolume.Flags & Microsoft.Storage.Vds.VolumeFlags.BootVolume) == Microsoft.Storage.Vds.VolumeFlags.BootVolume;
            }
        }

        public override bool IsSystem
        {
            get
            {
                return (VdsVolume.Flags & Microsoft.Storage.Vds.VolumeFlags.SystemVolume) == Microsoft.Storage.Vds.VolumeFlags.SystemVolume;
            }
        }

        public override bool IsSimple
        {
            get
            {
                return _isSimpleVolume.Value;
            }
        }

        public override bool IsReadOnly
        {
            get
            {
                // True if any backing disk is read-only or the volume carries the ReadOnly flag;
                // reading Disks rebuilds the disk list each time.
                return Disks.Any(d => d.IsReadOnly) ||
                    VdsVolume.Flags.HasFlag(Microsoft.Storage.Vds.VolumeFlags.ReadOnly);
            }
        }

        public override ICollection<IDiskMetadata> Disks
        {
            get
            {
                // Rebuilt on every access: each extent of each plex is matched by DiskId to a
                // StorageMetadata disk, each disk is kept once in first-seen order, and extents on
                // unknown disks are skipped.
                List<IDiskMetadata> disks = new List<IDiskMetadata>();
                foreach (IVdsVolumePlex plex in VdsVolume.Plexes)
                {
                    foreach (IVdsDiskExtent extent in plex.Extents)
                    {
                        // SingleOrDefault throws if StorageMetadata holds two disks with the same
                        // Id.
                        IDiskMetadata diskMetadata = StorageMetadata.Disks.SingleOrDefault(disk => disk.Id == extent.DiskId);
                        if (diskMetadata != null && !disks.Contains(diskMetadata))
                        {
                            disks.Add(diskMetadata);
                        }
                    }
                }

                // Callers get a read-only view and cannot add disks through it.
                ICollection<IDiskMetadata> readOnlyDisks = disks.AsReadOnly();
                return readOnlyDisks;
            }
        }

        public override IVolumeDiskExtents DiskExtents
        {
            get
            {
                return _diskExtents.Value;
            }
        }

        public override ICollection<LogicalToPhysicalMapping> TranslateLogicalRangeToPhysical(ulong clusterOffset, ulong clusterLength)
        {
            // A simple volume has exactly one extent, so the result holds a single mapping.
            if (_isSimpleVolume.Value)
            {
                return new List<LogicalToPhysicalMapping> { TranslateLogicalRangeToPhysicalSimple(clusterOffset, clusterLength) };
            }
            else
            {
                return TranslateLogicalRangeToPhysicalComplex(clusterOffset, clusterLength);
            }
        }

        /// <summary>
        /// Extents from different plexes that lie on the same disk share one list, in
        /// plex-then-extent order.
        /// </summary>
        private Dictionary<Guid, List<IVdsDiskExtent>> GetExtentsByDisk()
        {
            Dictionary<Guid, List<IVdsDiskExtent>> disksToExtents = new Dictionary<Guid, List<IVdsDiskExtent>>();
            foreach (IVdsVolumePlex plex in VdsVolume.Plexes)
            {
                foreach (IVdsDiskExtent extent in plex.Extents)
                {
                    if (disksToExtents.ContainsKey(extent.DiskId) == false)
                    {
                        disksToExtents.Add(extent.DiskId, new List<IVdsDiskExtent>());
                    }

                    disksToExtents[extent.DiskId].Add(extent);
                }
            }

            return disksToExtents;
        }

        /// <summary>
        /// The checks run in order and the first one that fails is logged and returns false; ReFS
        /// and FAT32 volumes are never simple here, even though FileSystem maps them.
        /// </summary>
        private bool IsSimpleVolume()
        {
            if (VdsVolume.FileSystemType != Microsoft.Storage.Vds.FileSystemType.Fat &&
                VdsVolume.FileSystemType != Microsoft.Storage.Vds.FileSystemType.Ntfs)
            {
                _logger.Trace("Volume '{0}' has file system '{1}', so it can't be simple", Name, VdsVolume.FileSystemType);
                return false;
            }

            if (VdsVolume.Type != Microsoft.Storage.Vds.VolumeType.Simple)
            {
                _logger.Trace("Volume '{0}' is of type '{1}', so it can't be simple", Name, VdsVolume.Type);
                return false;
            }

            if (VdsVolume.Plexes.Count != 1)
            {
                _logger.Trace("Volume '{0}' has more or less than one plex, so it can't be simple", Name);
                return false;
            }

            // Exactly one plex with exactly one extent is what lets
            // TranslateLogicalRangeToPhysicalSimple call Single without throwing.
            if (VdsVolume.Plexes.ElementAt(0).Extents.Count != 1)
            {
                _logger.Trace("Volume '{0}' has more or less than one extent, so it can't be simple", Name);
                return false;
            }

            return true;
        }

        private LogicalToPhysicalMapping TranslateLogicalRangeToPhysicalSimple(ulong clusterOffset, ulong clusterLength)
        {
            _logger.Trace("Translating logical cluster range (0x{0:x}, 0x{1:x}) to a physical location for a Simple volume", clusterOffset, clusterLength);

            Dictionary<Guid, List<IVdsDiskExtent>> extentsByDisk = _volumeExtentsByDisk.Value;
            // For a volume that passed IsSimpleVolume, the single extent yields one disk entry
            // holding one extent, so neither Single call throws.
            IVdsDiskExtent extent = extentsByDisk.Single().Value.Single();

            // Single throws if the extent's disk is missing from StorageMetadata or listed twice.
            IDiskMetadata diskMetadata = StorageMetadata.Disks.Single(x => x.Id == extent.DiskId);

            // The extent offset is in bytes, e.g. 1,048,576 bytes on 512-byte sectors is sector
            // 2048.
            ulong diskSectorOffsetOfPlex = extent.Offset / diskMetadata.BytesPerSector;

            // A cluster smaller than a sector cannot be written as a whole number of sectors, so
            // such volumes are rejected with a localized message.
            if (diskMetadata.BytesPerSector > VdsVolume.AllocationUnitSize)
            {
                throw new NotSupportedException(
                    SafeFormatter.Format(
                        StorageLocalization.Culture,
                        StorageLocalization.VolumeClusterSizeIsSmallerThanDiskSectorSize,
                        VdsVolume.AllocationUnitSize,
                        diskMetadata.BytesPerSector));
            }

            // Integer division: 4096-byte clusters on 512-byte sectors give 8 sectors per cluster,
            // and on 4096-byte sectors give 1.
            ulong sectorOffsetPerCluster = VdsVolume.AllocationUnitSize / diskMetadata.BytesPerSector;

            // Example: with the plex at sector 2048, cluster 10 and 8 sectors per cluster, the
            // result is 2048 + 80 = 2128; a length of 3 clusters gives 24 sectors.
            ulong sectorOffset = diskSectorOffsetOfPlex + (clusterOffset * sectorOffsetPerCluster);
            ulong sectorLength = clusterLength * sectorOffsetPerCluster;

            _logger.Trace("Translated volume cluster range (0x{0:x}, 0x{1:x}) to physical sector range (0x{2:x}, 0x{3:x})", clusterOffset, clusterLength, sectorOffset, sectorLength);

            return new LogicalToPhysicalMapping
            {
                DiskNumber = diskMetadata.Number,
                LogicalClusterOffset = clusterOffset,
                LogicalClusterLength = clusterLength,
                PhysicalSectorOffset = sectorOffset,
            };
        }

        [SuppressMessage("Microsoft.Usage", "CA1801:ReviewUnusedParameters", MessageId = "clusterOffset", Justification = "It will be later")]
        [SuppressMessage("Microsoft.Usage", "CA1801:ReviewUnusedParameters", MessageId = "clusterLength", Justification = "It will be later")]
        private static ICollection<LogicalToPhysicalMapping> TranslateLogicalRangeToPhysicalComplex(ulong clusterOffset, ulong clusterLength)
        {
            throw new NotSupportedException(StorageLocalization.OnlySimpleAreCurrentlySupported);
        }
    }
}
