using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text.RegularExpressions;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Containers.Implementation.Buffers;
using Replay.Common.Containers.Implementation.Collections;
using Replay.Common.Contracts.Storage;
using Replay.Common.Contracts.Win32Api;
using Replay.Common.Implementation.Storage.VdsWrapper;
using Replay.Common.Implementation.Storage.VdsWrapper.DiskArea;
using Replay.Localization.Base.Contracts;
using Replay.Logging;
using Microsoft.Storage.Vds;

namespace Replay.Common.Implementation.Storage
{
    
    /// <summary>
    /// Holds one disk's VDS view. BuildMetadataSectors fills MetadataSectors, and the
    /// Build*DiskAreas methods fill DiskAreas, which ReplaceDiskArea then edits in place.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1001:TypesThatOwnDisposableFieldsShouldBeDisposable", Justification = "That would be stupid; why dispose the bitmap I'm about to return?")]
    public class DiskMetadataVds : IDiskMetadataVds
    {
        // Constants
        public const uint ExpectedExtendedBootRecordSize = 1048576;
        /// <summary>
        /// Value in bytes (1 MiB). An unusable or OEM extent larger than this is not marked as
        /// metadata.
        /// </summary>
        private const uint MaxSizeOfUnusedOrOemDiskExtent = 1048576;         // If no size is defined for unused or OEM partitions, MaxSize is 1MB during creating metadata

        // Instance data
        private readonly IStorageMetadata _storageMetadata;
        /// <summary>
        /// Areas are kept in disk order. On basic disks each one should end where the next begins,
        /// and SanityCheckAreas asserts this.
        /// </summary>
        private readonly IList<IDiskArea> _diskAreas;
        /// <summary>
        /// Stays null until BuildMetadataSectors runs.
        /// </summary>
        private IBitmap _metadataSectors;
        private ulong _extendedPartitionOffset;
        private ulong _extendedPartitionSize;
        private bool _extendedPartitionPresent = false;

        // Constructors
        public DiskMetadataVds(IStorageMetadata storageMetadata, IVdsDisk disk, IWin32 win32)
        {
            _storageMetadata = storageMetadata;
            VdsDisk = disk;
            Win32 = win32;
            _diskAreas = new List<IDiskArea>();
        }

        public IVdsDisk VdsDisk { get; private set; }

        public string Name
        {
            get { return VdsDisk.Name; }
        }

        public bool IsDynamic
        {
            get { return VdsDisk.VdsApiDisk.Flags.HasFlag(DiskFlags.Dynamic); }
        }

        public bool IsReadOnly
        {
            get { return VdsDisk.VdsApiDisk.Flags.HasFlag(DiskFlags.ReadOnly); }
        }

        public Replay.Common.Contracts.Metadata.Storage.StorageBusType BusType
        {
            get { return (Replay.Common.Contracts.Metadata.Storage.StorageBusType)VdsDisk.BusType; }
        }

        public bool IsOnline
        {
            get { return VdsDisk.VdsApiDisk.Status == Microsoft.Storage.Vds.DiskStatus.Online; }
        }

        public uint Number
        {
            get
            {
                // The number is the digits after "PhysicalDrive" in Name, so a name ending in
                // PhysicalDrive3 gives 3. A missing pattern, or digits beyond the uint range,
                // throws InvalidOperationException.
                var match = _numberRegex.Match(Name);
                if (!match.Success)
                {
                    _logger.Debug("Disk name '{0}' is not on a recognized format, so unable to get disk number", Name);
                    throw new InvalidOperationException(SafeFormatter.Format(StorageLocalization.Culture, StorageLocalization.UnableToGetDiskNumberForDisk, Name));
                }

                uint number;
                if (!uint.TryParse(match.Groups[1].Value, out number))
                {
                    _logger.Debug("Disk number '{0}' extracted from disk name '{1}' is not a valid disk number", match.Groups[1].Value, Name);
                    throw new InvalidOperationException(SafeFormatter.Format(StorageLocalization.Culture, StorageLocalization.UnableToGetDiskNumberForDisk, Name));
                }

                return number;
            }
        }

        public Guid Id
        {
            get { return VdsDisk.Id; }
        }

        public ulong Capacity
        {
            get { return VdsDisk.Capacity; }
        }

        public ulong BytesPerSector
        {
            get { return VdsDisk.BytesPerSector; }
        }

        public uint Signature
        {
            get { return VdsDisk.VdsApiDisk.Signature; }
        }

        public uint SectorsPerTrack
        {
            get
            {
                ulong bytesPerSector;
                ulong sectorsPerTrack;
                ulong tracksPerCylinder;
                // Each read queries the geometry again. The ulong result is narrowed to uint.
                VdsDisk.GetDiskGeometry(out bytesPerSector, out sectorsPerTrack, out tracksPerCylinder);

                return (uint)sectorsPerTrack;
            }
        }

        public uint TracksPerCylinder
        {
            get
            {
                ulong bytesPerSector;
                ulong sectorsPerTrack;
                ulong tracksPerCylinder;
                VdsDisk.GetDiskGeometry(out bytesPerSector, out sectorsPerTrack, out tracksPerCylinder);

                return (uint)tracksPerCylinder;
            }
        }

        public Replay.Common.Contracts.Storage.PartitionStyle PartitionStyle
        {
            get { return (Replay.Common.Contracts.Storage.PartitionStyle)VdsDisk.PartitionStyle; }
        }

        public IBitmap MetadataSectors
        {
            get { return _metadataSectors; }
        }

        public IEnumerable<IDiskArea> DiskAreas
        {
            get { return _diskAreas; }
        }

        protected IWin32 Win32 { get; private set; }

        public ICollection<IVolumeMetadata> GetVolumes()
        {
            var volumesMetadataList = new List<IVolumeMetadata>();

            foreach (var v in _storageMetadata.Volumes)
            {
                var vds = v as IVolumeMetadataVds;
                if (vds != null)
                {
                    // For VDS volumes, look for any that have this disk metadata.
                    foreach (var d in vds.Disks)
                    {
                        if (d.Id == Id)
                        {
                            // The Contains check keeps a volume that spans this disk more than
                            // once from being listed twice.
                            if (!volumesMetadataList.Contains(v))
                            {
                                volumesMetadataList.Add(v);
                                break;
                            }
                        }
                    }
                }
                else
                {
                    var simple = v as ISimpleVolumeMetadata;
                    if (simple != null)
                    {
                        // For non-VDS volumes, we can simply look at their only disk
                        if (simple.Disks.Single().Id == Id)
                        {
                            volumesMetadataList.Add(v);
                        }
                    }
                }
            }

            // A new read-only list is built on every call.
            return volumesMetadataList.AsReadOnly();
        }

        /// <summary>
        /// _storageMetadata must be a StorageMetadataBase, otherwise this cast throws.
        /// </summary>
        public void RefreshStorageMetadata()
        {
            ((StorageMetadataBase)_storageMetadata).Refresh(false, false, false, false);
        }

        public void BuildMetadataSectors()
        {
            _logger.Trace("Building metadata sectors for disk '{0}'", VdsDisk.Name);

            // Create a bitmap of "metadata sectors"
            _metadataSectors = new SparseBitmap(((VdsDisk.Capacity + VdsDisk.BytesPerSector - 1) / VdsDisk.BytesPerSector));

            // This must run before the loop, because it sets _extendedPartitionPresent,
            // _extendedPartitionOffset and _extendedPartitionSize, which the Data branch reads.
            // The flag is never cleared, so a second call on an instance that has an extended
            // partition throws.
            BuildMetadataSectorsForExtendedPartitions();

            var vdsDiskExtents = VdsDisk.Extents.ToArray();
            // On dynamic disks there can be no "data" type extents
            var onlyTolerateZeroDataExtents = vdsDiskExtents.Any(x => x.Type == DiskExtentType.Data);
            for (var i = 0; i < vdsDiskExtents.Length; i++)
            {
                var extent = vdsDiskExtents[i];

                var sectorOffset = extent.Offset / VdsDisk.BytesPerSector;
                // The offset rounds down and the length rounds up, so a partly covered sector
                // counts as covered.
                var sectorLength = (extent.Size + VdsDisk.BytesPerSector - 1) / VdsDisk.BytesPerSector;

                if (extent.Type == DiskExtentType.Esp)
                {
                    _logger.Trace("UEFI partition has been found: offset '{0}' length '{1}'. It must be protected in order to make exported/restored machines bootable", extent.Offset, extent.Size);
                }

                if (extent.Type == DiskExtentType.Unusable ||               // Unusable    - area that cannot hold partitions
                    extent.Type == DiskExtentType.Ldm ||                    // LDM         - dynamic disk database
                    extent.Type == DiskExtentType.Msr ||                    // MSR         - MSFT-labeled area without data
                    extent.Type == DiskExtentType.Oem ||                    // OEM         - Manufacturer area
                    extent.Type == DiskExtentType.Cluster)                  // Cluster     - cluster metadata area
                {
                    // Any unusable or OEM extent that is larger than MaxSizeOfUnusedOrOemDiskExtent MB is NOT considered
                    // to have disk meta data.
                    if (((extent.Type == DiskExtentType.Unusable || extent.Type == DiskExtentType.Oem)     // If an unusable or OEM
                            && sectorLength * BytesPerSector > MaxSizeOfUnusedOrOemDiskExtent))           // partition has too much space
                    {
                        _logger.Trace("Disk extent offset '{0}' length '{1}' type '{2}' was skipped because it is not considered to have disk metadata because it is too long", sectorOffset, sectorLength, extent.Type);
                    }
                    else
                    {
                        if (sectorOffset + sectorLength > _metadataSectors.Count)
                        {
                            if (!onlyTolerateZeroDataExtents)
                            {
                                _logger.Trace("We cannot use this metadata sectors, because extent size or offset is bigger than disk capacity.\nSector offset {0}, sector length {1}, extent type {2}.\nDisk '{3}' doesn't have data extents, so it isn't critical", sectorOffset,
                                    sectorLength,
                                    extent.Type, VdsDisk.Name);
                                // Returning here leaves _metadataSectors only partly marked: later
                                // extents are not processed and the final count is not logged.
                                return; // So, break the processing metadata disks
                            }
                        }

                        _logger.Trace("Disk extent offset '{0}' length '{1}' type '{2}' is a metadata sector", sectorOffset, sectorLength, extent.Type);
                        _metadataSectors.SetRange(sectorOffset, sectorLength, true);
                    }
                }
                else if (i > 0 && extent.Type == DiskExtentType.Data && _extendedPartitionPresent)
                {
                    // Extended partitions require special care in VDS. Since the extended partition itself
                    // is not visible to the user, if there is a single logical drive inside the extended partition
                    // then there will be exactly one VDS DATA extent. If there is more than one logical drive,
                    // then there will be one less DATA extent than there are logical drives; this is because the
                    // first "logical drive" is actually the extended boot record, and VDS reports this as a
                    // DATA extent
                    //
                    // In the case of MBR disks, the extended boot record can be quite large. We only assume
                    // that the entire partition is an extended boot record if it is exactly the expected size.
                    // If not, we assume that the first and last sectors of the extent are EBR sectors.
                    //
                    // Since the first logical drive is reported as having a type of DATA with no letter and
                    // no label, we need to mark this partition as an EBR sector.
                    if (extent.Type == DiskExtentType.Data && extent.Offset >= _extendedPartitionOffset &&
                        (extent.Offset + extent.Size) <= (_extendedPartitionOffset + _extendedPartitionSize))
                    {
                        // The Free extent just before a logical drive's Data extent is taken as
                        // its extended boot record, and its range replaces the Data extent's own
                        // range. The branch condition requires i > 0, so i - 1 is always valid.
                        // Here the length rounds down, unlike the round-up used for other extents.
                        var prevExtent = vdsDiskExtents[i - 1];
                        if (prevExtent.Type == DiskExtentType.Free)
                        {
                            sectorOffset = prevExtent.Offset / VdsDisk.BytesPerSector;
                            sectorLength = prevExtent.Size / VdsDisk.BytesPerSector;

                            if (prevExtent.Size != ExpectedExtendedBootRecordSize)
                            {
                                _logger.Trace("Extent with free space on disk '{0}' starting at sector offset '{1}' is expected to be an extended boot record and it should be '{2}' sectors long but instead it is '{3}' sectors long", VdsDisk.Name, sectorOffset, ExpectedExtendedBootRecordSize / VdsDisk.BytesPerSector, sectorLength);
                            }

                            _logger.Trace("Extent with free space on disk '{0}' starting at sector offset '{1}' and having '{2}' sectors long is treated as an extended boot record", VdsDisk.Name, sectorOffset, sectorLength);
                        }

                        // One expected EBR size in sectors: 1048576 / 512 = 2048, or 256 with
                        // 4096-byte sectors.
                        var extendedBootRecordSectorLength = ExpectedExtendedBootRecordSize / VdsDisk.BytesPerSector;
                        // Only a range longer than two EBR sizes gets just its ends marked. For
                        // example, 10000 sectors of 512 bytes marks sectors 0..2047 and
                        // 7952..9999. Shorter ranges are marked whole. If the previous extent was
                        // not Free, the range marked is the Data extent itself.
                        if (sectorLength > extendedBootRecordSectorLength * 2)
                        {
                            _metadataSectors.SetRange(sectorOffset, extendedBootRecordSectorLength, true);                                                              // First N sectors in extent
                            _metadataSectors.SetRange(sectorOffset + sectorLength - extendedBootRecordSectorLength, extendedBootRecordSectorLength, true);              // Last N sectors in extent
                        }
                        else
                        {
                            _metadataSectors.SetRange(sectorOffset, sectorLength, true);                                                                                // Whole partition, if it looks like a normal EBR sector
                        }
                    }
                    else
                    {
                        _logger.Trace("Extent {0} is not a metadata sector", extent.Type);
                    }
                }
                else
                {
                    _logger.Trace("Extent {0} is not a metadata sector", extent.Type);
                }
            }

            _logger.Trace("Found '{0}' metadata sectors for disk '{1}'", _metadataSectors.CountSetBits(), VdsDisk.Name);
        }

        public void BuildUninitializedDiskAreas(IVdsDisk disk)
        {
            var vdsApiDisk = disk.VdsApiDisk;

            // Any earlier areas are dropped and replaced by one area spanning the whole reported
            // disk size.
            _diskAreas.Clear();

            var name = disk.Name;
            _logger.Trace("Found uninitialized VDS disk '{0}' ({1}), size {2}", name, vdsApiDisk.Name, ByteCount.Format(vdsApiDisk.Size));

            var vdsUninitializedDiskArea = new VdsUninitializedDiskArea(disk, this, vdsApiDisk.Size, vdsApiDisk);
            _diskAreas.Add(vdsUninitializedDiskArea);
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "I want to prevent crash of metadata gathering")]
        public void BuildMetadataDiskAreas(IVdsPack vdsPack)
        {
            _diskAreas.Clear();

            // Each area's width is the log of its size over the summed logs of all extents. For
            // example, extents of 1 MiB and 1 GiB give ln values of about 13.86 and 20.79, which
            // sum to 34.66, so the factors are 0.4 and 0.6.
            var logSum = VdsDisk.Extents.Sum(e => Math.Log(e.Size));        // All extent WidthFactors sum should be equal 1

            foreach (var extent in VdsDisk.Extents)
            {
                // The region between partitions is denoted as Unused or OemPartition, 
                //  DiskAreaMetadata ~ GEBR partitions are denoted as DataExtent.
                // There is no relation between the extended partition itself and the GEBR. 
                //  In fact, there's not even a GEBR for a disk that has no logical drives, 
                //  hence the extended boot record must be trashed in these cases.
                //  As such, the counts for unused/oem extents are finicky (can be one more than you think)
                // VDS doesn't support other type of extent      
                var errorEreaFound = false;
                IDiskArea newDiskArea = null;

                try
                {
                    // Oem, Cluster and any other type become error areas here, although
                    // BuildMetadataSectors treats Oem and Cluster as metadata. Esp becomes an
                    // unusable area.
                    switch (extent.Type)
                    {
                        case DiskExtentType.Data:
                            newDiskArea = TryBuildDataArea(vdsPack, extent, out errorEreaFound);
                            break;

                        case DiskExtentType.Free:
                            newDiskArea = TryBuildFreeArea(extent);
                            break;

                        case DiskExtentType.Esp:
                        case DiskExtentType.Msr:
                        case DiskExtentType.Ldm:
                        case DiskExtentType.Unusable:
                            newDiskArea = TryBuildUnusableArea(extent);
                            break;

                        default:
                            newDiskArea = TryBuildErrorArea(extent);
                            break;
                    }
                }
                catch (Exception e)
                {
                    // Any failure while building an area falls back to an error area. If that also
                    // fails, newDiskArea stays null, the extent gets no area and the loop moves
                    // on.
                    _logger.WarnException(e, "Can't build disk area metadata for '{0}' area type.", extent.Type);

                    try
                    {
                        _logger.Debug("Trying to build error area instead of '{0}' area.", extent.Type);
                        newDiskArea = TryBuildErrorArea(extent);
                    }
                    catch
                    {
                        _logger.Debug("Can't build error area instead of '{0}' area.", extent.Type);
                    }
                }

                if (newDiskArea != null)
                {
                    newDiskArea.WidthFactor = Math.Log(newDiskArea.Size) / logSum;
                    _diskAreas.Add(newDiskArea);
                }

                // So far, we're seeing MBR disks with outrageously high partition counts.  What happens
                // is that the extended boot record gets read over and over again, and extents are
                // found in the system reserved space that appear to look just like the extended boot record,
                // so we get new, differnet extended boot records.  All of these have the same offsets, but each
                // has a different extent.  In this way, we can get disks with hundreds of partitions when the
                // number of volumes listed in the disk manager is really only three or four.
                if (errorEreaFound)
                {
                    // Only a Data extent with no matching volume sets this flag. Extents after it
                    // get no area, so the list then stops short of the disk end. Error areas built
                    // in the default case or in the catch do not stop the loop.
                    break;
                }
            }
        }

        public void ReplaceDiskArea(IDiskArea existingArea, IDiskArea newArea)
        {
            var originalDataCapacity = Capacity;
            var index = _diskAreas.IndexOf(existingArea);

            if (index == -1)
            {
                throw new ArgumentException(StorageLocalization.TheExistingDiskAreaObjectIsNotAssociatedWithThisDisk);
            }

            if (_diskAreas.IndexOf(newArea) != -1)
            {
                throw new ArgumentException(StorageLocalization.TheNewDiskAreaObjectIsAlreadyAssociatedWithThisDisk);
            }

            // A new area may be equal in size or smaller. When the sizes are equal, no leftover
            // areas are made and existingArea need not be unused.
            if (existingArea.Size < newArea.Size)
            {
                throw new InvalidOperationException(StorageLocalization.TheNewDiskAreaIsBiggerThanTheExistingDiskAreaItIsToReplace);
            }

            // Insert the new area prior to the existing area
            _diskAreas.Insert(index, newArea);

            // If existingArea is bigger than the new area, another unused disk area will be inserted after the existing area
            //  there should be an unused area corresponding to any reduction in volume (disk) size, which should also be inserted
            if (existingArea.Size != newArea.Size)
            {
                var unusedArea = existingArea as UnusedDiskAreaBase;
                // Only an unused area may be split into a smaller area plus leftovers. If this
                // throws, newArea has already been inserted ahead of existingArea.
                if (unusedArea == null)
                {
                    throw new InvalidOperationException(StorageLocalization.TheExistingDiskAreaIsBiggerThanTheNewArea);
                }

                UnusedDiskAreaBase beforeUnusedArea;
                UnusedDiskAreaBase afterUnusedArea;
                // newArea must be the concrete DiskArea type, otherwise this cast throws
                // InvalidCastException.
                unusedArea.CreateResizedUnusedArea(VdsDisk, (VdsWrapper.DiskArea.DiskArea)newArea, out beforeUnusedArea, out afterUnusedArea);

                if (afterUnusedArea != null)
                {
                    // Insertion order keeps the indexes valid. newArea sits at index and
                    // existingArea at index + 1, so the after-area lands between them. Inserting
                    // the before-area at index then pushes newArea to index + 1. After
                    // existingArea is removed, the order is before, new, after.
                    _diskAreas.Insert(index + 1, afterUnusedArea);
                }

                if (beforeUnusedArea != null)
                {
                    _diskAreas.Insert(index, beforeUnusedArea);
                }
            }

            // Finally, remove the original disk area and coalesce unused areas if necessary
            _diskAreas.Remove(existingArea);
            // Coalescing may also merge the new leftover areas with unused neighbours that were
            // already in the list.
            CoalesceUnusedAreas();

            var newDataCapacity = Capacity;
            // Capacity is read from VdsDisk before and after. A mismatch only logs and asserts in
            // debug builds; nothing is rolled back.
            if (originalDataCapacity != newDataCapacity)
            {
                _logger.Error("Size of disk '{0}' changed from {1} to {2} after replacing area {3} with {4}", Name, ByteCount.Format(originalDataCapacity), ByteCount.Format(newDataCapacity), existingArea, newArea);
                Debug.Assert(false, "Disk size changed unexpectedly");
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1021:AvoidOutParameters", MessageId = "3#", Justification = "Need it here")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1021:AvoidOutParameters", MessageId = "4#", Justification = "Need it here")]
        public static void ComputePartitionDimensions(
            VdsWrapper.DiskArea.DiskArea targetDiskArea,
            ulong minimumPartitionSize,
            uint partitionAlignment,
            out ulong partitionOffset,
            out ulong partitionLength)
        {
            ulong bytesPerSector;
            ulong sectorsPerTrack;
            ulong tracksPerCylinder;
            targetDiskArea.Disk.GetDiskGeometry(out bytesPerSector, out sectorsPerTrack, out tracksPerCylinder);
            ulong bytesPerTrack = bytesPerSector * sectorsPerTrack;
            ulong bytesPerCylinder = bytesPerTrack * tracksPerCylinder;

            _logger.Debug("Disk '{0}' has the following geometry:", targetDiskArea.Disk.Name);
            _logger.Debug("Bytes per sector: '{0}'", bytesPerSector);
            _logger.Debug("Sectors per track: '{0}'", sectorsPerTrack);
            _logger.Debug("Tracks per cylinder: '{0}'", tracksPerCylinder);
            _logger.Debug("Bytes per track: '{0}'", bytesPerTrack);
            _logger.Debug("Bytes per cylinder: '{0}'", bytesPerCylinder);

            // Partition length is passed in, presumably as the maximum of the target disk area dimensions
            partitionLength = minimumPartitionSize;
            partitionOffset = targetDiskArea.Offset;
            _logger.Debug("Computing partition dimensions for target disk area {0}: starting with offset 0x{1:x}, length 0x{2:x}", targetDiskArea, partitionOffset, partitionLength);

            // Align the partition offset / length if necessary
            if (partitionAlignment != 0)
            {
                if (partitionOffset % partitionAlignment != 0)
                {
                    // Rounds the offset up to the next multiple. With alignment 0x100000, offset
                    // 0x100200 becomes 0x200000.
                    partitionOffset += (partitionAlignment - partitionOffset % partitionAlignment);
                    _logger.Debug("Rounding partition offset up to 0x{0:x} reflect requested partition alignment of 0x{1:x}", partitionOffset, partitionAlignment);
                }

                if ((partitionOffset + partitionLength) % partitionAlignment != 0)
                {
                    // The end, not the length, is rounded, and this uses the already-aligned
                    // offset, so the order of these two steps matters. With offset 0x200000 and
                    // length 0x180000, the end 0x380000 rounds to 0x400000 and the length becomes
                    // 0x200000.
                    partitionLength += partitionAlignment - (partitionOffset + partitionLength) % partitionAlignment;
                    _logger.Debug("Rounding partition length up to 0x{0:x} reflect requested partition alignment of 0x{1:x}", partitionLength, partitionAlignment);
                }
            }

            if (targetDiskArea.Disk.PartitionStyle == Microsoft.Storage.Vds.PartitionStyle.Mbr)
            {
                if (partitionOffset < bytesPerCylinder)
                {
                    // On MBR, an offset inside the first track moves to the start of the second
                    // track. With 63 sectors per track and 512-byte sectors, that is 32256 bytes.
                    // Offsets past the first cylinder that are off a cylinder boundary are only
                    // warned about.
                    if (partitionOffset < bytesPerTrack)
                    {
                        partitionOffset = bytesPerTrack;
                        _logger.Debug("Rounding partition offset up to start of second track at 0x{0:x}", partitionOffset);
                    }
                }
                else
                {
                    if (partitionOffset % bytesPerCylinder != 0)
                    {
                        _logger.Warn("Warning: the partition is not aligned to a cylinder boundary");
                    }
                }
            }
            else if (targetDiskArea.Disk.PartitionStyle == Microsoft.Storage.Vds.PartitionStyle.Gpt)
            {
                if (partitionOffset % bytesPerSector != 0)
                {
                    partitionOffset += (bytesPerSector - partitionOffset % bytesPerSector);
                    _logger.Debug("Rounding partition offset up to nearest sector boundary at 0x{0:x}", partitionOffset);
                }

                if (partitionLength % bytesPerSector != 0)
                {
                    partitionLength += (bytesPerSector - partitionLength % bytesPerSector);
                    _logger.Debug("Rounding partition length up to nearest sector boundary at 0x{0:x}", partitionLength);
                }
            }
            else
            {
                // Any style other than MBR or GPT throws, after the alignment above has already
                // been computed.
                throw new ArgumentException(StorageLocalization.DiskHasUnknownPartitionStyle);
            }

            if (partitionOffset < targetDiskArea.Offset)
            {
                _logger.Error("Partition offset/length 0x{0:x}/0x{1:x} starts before target disk area offset/length 0x{2:x}/0x{3:x}", partitionOffset, partitionLength, targetDiskArea.Offset, targetDiskArea.Size);
                throw new InvalidOperationException(StorageLocalization.ThePartitionOffsetIsLowerThanTheDiskAreaOffset);
            }

            // On failure, the message carries how many bytes the area is short.
            if (partitionOffset + partitionLength > targetDiskArea.Offset + targetDiskArea.Size)
            {
                var sizeTooBig = (partitionOffset + partitionLength) - (targetDiskArea.Offset + targetDiskArea.Size);
                _logger.Error("Partition offset/length 0x{0:x}/0x{1:x} won't fit in target disk area offset/length 0x{2:x}/0x{3:x}.  Target area is {4} too small", partitionOffset, partitionLength, targetDiskArea.Offset, targetDiskArea.Size, ByteCount.Format(sizeTooBig));
                throw new InvalidOperationException(SafeFormatter.Format(StorageLocalization.Culture, StorageLocalization.TheTargetAreaCannotAccommodateTheSpecifiedPartitionSizeItIsTooSmall, ByteCount.Format(sizeTooBig)));
            }
        }

        private void BuildMetadataSectorsForExtendedPartitions()
        {
            // Only MBR partitions of either extended type are considered. More than one of them
            // throws below.
            var extPartitions = from mbrPartition in VdsDisk.Partitions.OfType<IVdsMbrPartition>()
                                where mbrPartition.MbrPartitionType == Replay.Common.Contracts.Win32Api.NativeTypes.PartitionType.ExtendedPartitionWithLba || mbrPartition.MbrPartitionType == Replay.Common.Contracts.Win32Api.NativeTypes.PartitionType.ExtendedPartition
                                select new { mbrPartition.Offset, mbrPartition.Size };

            foreach (var extPartition in extPartitions)
            {
                if (_extendedPartitionPresent)
                {
                    throw new InvalidOperationException(SafeFormatter.Format(StorageLocalization.Culture, StorageLocalization.SeveralExtendedPartitionDetectedForDisk, VdsDisk.Name));
                }

                _extendedPartitionPresent = true;
                _extendedPartitionOffset = extPartition.Offset;
                _extendedPartitionSize = extPartition.Size;
                _logger.Trace("Detected extended partition for disk {0} starting at offset 0x{1:x} and 0x{2:x} bytes long", VdsDisk.Name, extPartition.Offset, extPartition.Size);
            }
        }

        // Helper methods for BuildMetadataDiskAreas
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Need to find error areas")]
        private IDiskArea TryBuildDataArea(IVdsPack vdsPack, IVdsDiskExtent extent, out bool errorEreaFound)
        {
            _logger.Trace("Found data extent on disk {0} at offset {1}, size {2}", VdsDisk.Name, ByteCount.Format(extent.Offset), ByteCount.Format(extent.Size));

            errorEreaFound = false;

            IVdsVolume vdsVolume;
            try
            {
                vdsVolume = FindVdsVolumeForExtent(vdsPack, extent);
            }
            catch (Exception e)
            {
                _logger.Debug("Unable to find VDS volume corresponding to disk extent. This extent will appear as an error");
                errorEreaFound = true;
                return new VdsErrorDiskArea(VdsDisk, this, e.Message, extent);
            }

            // A volume with neither a letter nor an access path gets an empty string rather than
            // null.
            var driveLetterOrMountPoint = GetVolumeDriveLetterOrMountPoint(vdsVolume) ?? string.Empty;
            var isSystemOrActive = (vdsVolume.Flags & VolumeFlags.Active) != 0 || (vdsVolume.Flags & VolumeFlags.SystemVolume) != 0;
            _logger.Trace("Found partition at '{0}'", vdsVolume.DeviceName);

            return new VdsPartitionDiskArea(VdsDisk, this, driveLetterOrMountPoint, vdsVolume.Label, isSystemOrActive, vdsVolume, Win32.GetVolumeNameForVolumeMountPoint(vdsVolume.DeviceName), extent);
        }

        private static IVdsVolume FindVdsVolumeForExtent(IVdsPack pack, IVdsDiskExtent extent)
        {
            foreach (var volume in pack.Volumes)
            {
                foreach (var plex in volume.Plexes)
                {
                    // A volume is matched to the extent through its plex id. If no plex matches,
                    // FindVdsVolumeForExtent throws, and the caller turns that into an error area.
                    if (plex.Id == extent.PlexId)
                    {
                        return volume;
                    }
                }
            }

            throw new InvalidOperationException(SafeFormatter.Format(StorageLocalization.Culture, StorageLocalization.DiskExtentAtOffsetNotCorrespondToAnyVolumes, extent.Offset));
        }

        public static string GetVolumeDriveLetterOrMountPoint(IVdsVolume vdsVolume)
        {
            try
            {
                // By convention, we find the "system" volume by having "X:\" as the volume's
                // base mount point (the one listed in the disk manager as the drive letter).
                // This is consistent, even with Server Core, which doesn't have a desktop that talks
                // about system partitions.  (i.e. The first boot partition is still listed as the
                // "system" partition.
                if (vdsVolume.DriveLetter != ' ')
                {
                    return string.Format(System.Globalization.CultureInfo.InvariantCulture, @"{0}:", vdsVolume.DriveLetter);
                }
                else
                {
                    if (vdsVolume.AccessPaths.Count > 0)
                    {
                        // We only handle NTFS volumes at this time, and they only supported simple mount points.
                        // While it would be nice to prefer COM mount points, there doesn't seem to
                        // be a way to pick which mount point to supply via VDS.
                        return vdsVolume.AccessPaths.First();
                    }
                    else
                    {
                        // Null means the volume has no letter and no access path.
                        return null;
                    }
                }
            }
            catch (Exception e)
            {
                // Every failure, including one reading AccessPaths, is rethrown as a VDS
                // exception.
                throw VdsErrors.CreateVdsException(e);
            }
        }

        private IDiskArea TryBuildFreeArea(IVdsDiskExtent extent)
        {
            _logger.Trace("Found unused extent on disk {0} at offset {1}, size {2}", VdsDisk.Name, ByteCount.Format(extent.Offset), ByteCount.Format(extent.Size));
            return new VdsUnusedDiskArea(VdsDisk, this, extent.Size, extent);
        }

        private IDiskArea TryBuildUnusableArea(IVdsDiskExtent extent)
        {
            _logger.Trace("Found unusable extent on disk {0} at offset {1}, size {2}", VdsDisk.Name, ByteCount.Format(extent.Offset), ByteCount.Format(extent.Size));
            return new VdsUnusableDiskArea(VdsDisk, this, extent.Size, extent);

        }

        private IDiskArea TryBuildErrorArea(IVdsDiskExtent extent)
        {
            _logger.Trace("Found unexpected extent on disk {0} at offset {1}, size {2}, type {3}", VdsDisk.Name, ByteCount.Format(extent.Offset), ByteCount.Format(extent.Size), extent.Type);
            return new VdsErrorDiskArea(VdsDisk, this, SafeFormatter.Format(StorageLocalization.Culture, StorageLocalization.UnrecognizedExtentType, extent.Type), extent);
        }

        private void CoalesceUnusedAreas()
        {
            _logger.Trace("Coalescing unused areas on disk {0}", Name);

            // Iterate through each area, combining any contiguous unused areas.
            var ix = 0;
            // After a merge, ix is not advanced, so the merged area is compared with the next one.
            // Three adjacent unused areas A, B, C become AB, then ABC.
            while (ix < (_diskAreas.Count - 1))
            {
                if (_diskAreas[ix] is UnusedDiskAreaBase && _diskAreas[ix + 1] is UnusedDiskAreaBase)
                {
                    var unused1 = _diskAreas[ix] as UnusedDiskAreaBase;
                    var unused2 = _diskAreas[ix + 1] as UnusedDiskAreaBase;

                    if (UnusedDiskAreaBase.CanCoalesce(unused1, unused2))
                    {
                        var coalescedArea = UnusedDiskAreaBase.Coalesce(unused1, unused2);
                        _logger.Trace("Coalesced unused disk areas {0} and {1} into new unused disk area {2}", unused1, unused2, coalescedArea);

                        // The merged area goes in first at ix, and the two originals are then
                        // removed by reference, which leaves the merged area at ix.
                        _diskAreas.Insert(ix, coalescedArea);
                        _diskAreas.Remove(unused1);
                        _diskAreas.Remove(unused2);
                        continue;
                    }
                }

                ix += 1;
            }

            SanityCheckAreas();
        }

        private void SanityCheckAreas()
        {
            // "Sanity check", ensure that each disk area is adjacent to the next one on basic disks
            if (!VdsDisk.VdsApiDisk.Flags.HasFlag(DiskFlags.Dynamic))
            {
                for (int i = 0; i < _diskAreas.Count - 1; i++)
                {
                    if (_diskAreas[i].Offset + _diskAreas[i].Size != _diskAreas[i + 1].Offset)
                    {
                        _logger.Error("Non-contiguous areas detected for disk '{0}': area {1} is not contiguous with area {2}", Name, _diskAreas[i], _diskAreas[i + 1]);
                        Debug.Assert(false, "Non-contiguous areas detected");
                    }
                }
            }
        }

        private static ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        private static Regex _numberRegex = new Regex(@"PhysicalDrive(\d+)", RegexOptions.Compiled);
    }
}
