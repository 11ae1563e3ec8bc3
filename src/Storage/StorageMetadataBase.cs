/*
 * Holds the disk and volume lists that a subclass builds in PerformRefresh through AddDisk,
 * AddVolume, AddInaccessibleVolume and ClearDiskAndVolumes. Once disks are added,
 * TryCollectCustomVolumes reads each disk's partition layout to find GPT system/BIOS-boot, GPT
 * recovery, MBR recovery and EISA partitions. It pairs them with volume device paths by disk
 * number and starting offset, then adds them as dedicated volume metadata. FixCsvVolumes swaps
 * matching entries for CSV wrappers built from the driver's volume list. PrettyPrint renders
 * everything as indented text and does not let exceptions escape. Disks must be populated before
 * custom volumes are collected, because the partition scan walks Disks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Replay.Common.Containers.Implementation.Buffers;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Storage;
using Replay.Common.Contracts.Storage.Win32Api;
using Replay.Common.Contracts.TevoLib;
using Replay.Common.Contracts.Utilities.Converters;
using Replay.Common.Contracts.Win32Api;
using Replay.Common.Contracts.Win32Api.NativeTypes;
using Replay.Common.Contracts.WmiApi;
using Replay.Common.Contracts.WmiApi.Environment;
using Replay.Common.Implementation.Storage.VdsWrapper;
using Replay.Common.NativeWrapper.Metadata;
using Replay.Localization.Base.Contracts;
using Replay.Logging;

namespace Replay.Common.Implementation.Storage
{
    /// <summary>
    /// Concrete subclasses decide how disks and volumes are discovered. This base owns the shared
    /// lists and the special-partition matching that runs over them.
    /// </summary>
    public abstract class StorageMetadataBase : IStorageMetadata, IDisposable
    {
        /// <summary>
        /// A single static logger is shared by every instance and subclass, so the Trace timings
        /// and warnings here all land under this class's logger name.
        /// </summary>
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// If wmiWrapperFactory is null, _wmiWrapper stays null. Otherwise the factory's Create
        /// runs only on the first read of _wmiWrapper.Value, which happens only on the
        /// CollectDisksNames fallback path.
        /// </summary>
        protected StorageMetadataBase(IStorageService storageService, IWin32 win32, ITevoLibWrapper driverApi, IWmiWrapperFactory wmiWrapperFactory)
        {
            DriverApi = driverApi;
            StorageService = storageService;
            Win32 = win32;
            if (wmiWrapperFactory != null)
                _wmiWrapper = new Lazy<IWmiWrapper>(wmiWrapperFactory.Create);
        }

        public IStorageService StorageService { get; private set; }

        /// <summary>
        /// AsReadOnly wraps the live list rather than copying it, so a caller holding this
        /// collection sees later additions and clears.
        /// </summary>
        public ICollection<IDiskMetadata> Disks => _disks.AsReadOnly();

        public ICollection<IVolumeMetadata> Volumes => VolumesInternal.AsReadOnly();

        public ICollection<VolumeName> InaccessibleVolumes => InaccessibleVolumesInternal.AsReadOnly();

        protected IWin32 Win32 { get; private set; }

        protected ITevoLibWrapper DriverApi { get; private set; }

        /// <summary>
        /// Membership is tested with List.Contains, so it relies on the metadata's equality. A
        /// volume not in the list raises ArgumentException and nothing is removed.
        /// </summary>
        public void RemoveVolume(IVolumeMetadata volume)
        {
            if (!VolumesInternal.Contains(volume))
                throw new ArgumentException(StorageLocalization.TheExistingVolumeMetadataIsNotAssociatedWithThisStorage);

            VolumesInternal.Remove(volume);
        }

        /// <summary>
        /// Fills Volumes collection with visible volumes
        /// </summary>
        public void Refresh(bool includeReplayVirtualDisks, bool includeNonSnapableVolumes, bool force = false, bool autoMount = false)
        {
            _logger.Trace("Refreshing storage metadata...");

            // The argument order differs from Refresh: force comes first here.
            PerformRefresh(force, includeReplayVirtualDisks, includeNonSnapableVolumes, autoMount);
        }

        /// <summary>
        /// The base clears nothing before calling this. Emptying earlier results is up to the
        /// implementation, through ClearDiskAndVolumes.
        /// </summary>
        protected abstract void PerformRefresh(bool force, bool includeReplayVirtualDisks, bool includeNonSnapableVolumes, bool autoMount);

        /// <summary>
        /// Subclasses may mutate this list directly. Direct adds bypass the GuidName de-duplication
        /// in AddVolume, while FixCsvVolumes and RemoveVolume edit it in place.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1002:DoNotExposeGenericLists", Justification = "I want")]
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "It's ok")]
        [SuppressMessage("Microsoft.Security", "CA2104:DoNotDeclareReadOnlyMutableReferenceTypes", Justification = "By design")]
        protected readonly List<IVolumeMetadata> VolumesInternal = new List<IVolumeMetadata>();

        /// <summary>
        /// Names of volumes that could not be opened. The list is exposed read-only through
        /// InaccessibleVolumes and has no duplicate check.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1002:DoNotExposeGenericLists", Justification = "I want")]
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "It's ok")]
        [SuppressMessage("Microsoft.Security", "CA2104:DoNotDeclareReadOnlyMutableReferenceTypes", Justification = "By design")]
        protected readonly List<VolumeName> InaccessibleVolumesInternal = new List<VolumeName>();

        /// <summary>
        /// Changed only by AddDisk and ClearDiskAndVolumes. PreparePartitionCollections and
        /// GetVolumeIndex read it through Disks.
        /// </summary>
        private readonly List<IDiskMetadata> _disks = new List<IDiskMetadata>();
        /// <summary>
        /// May be null when no factory was passed to the constructor.
        /// </summary>
        private readonly Lazy<IWmiWrapper> _wmiWrapper;

        /// <summary>
        /// No duplicate check: adding the same disk twice makes it appear twice in Disks and in
        /// PrettyPrint, and its layout is read twice during partition matching.
        /// </summary>
        protected void AddDisk(IDiskMetadata diskMetadata)
        {
            _disks.Add(diskMetadata);
        }

        /// <summary>
        /// De-duplicates by GuidName with a case-sensitive ordinal comparison, so the first volume
        /// with a given name wins. For example, a later UEFI volume whose GuidName equals one
        /// already listed is silently dropped.
        /// </summary>
        protected void AddVolume(IVolumeMetadata volume)
        {
            if (VolumesInternal.All(x => x.Name.GuidName != volume.Name.GuidName))
                VolumesInternal.Add(volume);
        }

        /// <summary>
        /// No de-duplication; the same name added twice is listed twice.
        /// </summary>
        protected void AddInaccessibleVolume(VolumeName volumeName)
        {
            InaccessibleVolumesInternal.Add(volumeName);
        }

        /// <summary>
        /// Empties all three lists together. Disks must be re-added before TryCollectCustomVolumes,
        /// or the partition scan finds nothing.
        /// </summary>
        protected void ClearDiskAndVolumes()
        {
            _disks.Clear();
            VolumesInternal.Clear();
            InaccessibleVolumesInternal.Clear();
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "I don't want this to throw; that defeats the purpose")]
        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Appleared after migration to latest CA")]
        [SuppressMessage("Microsoft.Maintainability", "CA1505:AvoidUnmaintainableCode", Justification = "It's plenty maintainable")]
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "Seems straightforward enough to me")]
        public string PrettyPrint()
        {
            // Every line is produced through GenerateString, so a property getter that throws
            // becomes an error line instead of ending the report. The outer catch covers failures
            // while enumerating collections, such as Plexes or GetVolumes.
            var sb = new StringBuilder();

            try
            {
                sb.AppendLine(StorageLocalization.StorageMetadata);
                // Indent levels run from 1 for a section, to 2 for an item, 3 for its properties
                // and 4 for sub-entries. Each level adds two spaces.
                sb.AppendLine(GenerateString(1, () => SafeFormatter.Format(StorageLocalization.Culture, StorageLocalization.StorageService, StorageService.GetType())));

                sb.AppendLine(GenerateString(1, () => StorageLocalization.Volumes));
                foreach (var volume in VolumesInternal)
                {
                    sb.AppendLine(GenerateString(2, () => volume.Name.ToString()));
                    sb.AppendLine(GenerateString(3, () => SafeFormatter.Format(StorageLocalization.Culture, StorageLocalization.Name, volume.Name)));
                    sb.AppendLine(GenerateString(3, () => SafeFormatter.Format(StorageLocalization.Culture, StorageLocalization.DeviceName, volume.DeviceName)));
                    sb.AppendLine(GenerateString(3, () => SafeFormatter.Format(StorageLocalization.Culture, StorageLocalization.SerialNumber, volume.SerialNumber)));
                    sb.AppendLine(GenerateString(3, () => SafeFormatter.Format(StorageLocalization.Culture, StorageLocalization.PrimaryMountPoint, volume.PrimaryMountPoint)));
                    sb.AppendLine(GenerateString(3, () => SafeFormatter.Format(StorageLocalization.Culture, StorageLocalization.Label, volume.Label)));
                    sb.AppendLine(GenerateString(3, () => SafeFormatter.Format(StorageLocalization.Culture, StorageLocalization.DisplayName, volume.DisplayName)));
                    // Size lines pass both the raw number and the ByteCount text, so the format
                    // string can show bytes next to a readable size.
                    sb.AppendLine(GenerateString(3, () => SafeFormatter.Format(StorageLocalization.Culture, StorageLocalization.Capacity, volume.Capacity, ByteCount.Format(volume.Capacity))));
                    sb.AppendLine(GenerateString(3, () => SafeFormatter.Format(StorageLocalization.Culture, StorageLocalization.FreeSpace, volume.FreeSpace, ByteCount.Format(volume.FreeSpace))));
                    sb.AppendLine(GenerateString(3, () => SafeFormatter.Format(StorageLocalization.Culture, StorageLocalization.AllocationUnitSize, volume.AllocationUnitSize, ByteCount.Format(volume.AllocationUnitSize))));
                    sb.AppendLine(GenerateString(3, () => SafeFormatter.Format(StorageLocalization.Culture, StorageLocalization.RawPartitionTotalSize, volume.RawPartitionTotalSize, ByteCount.Format(volume.RawPartitionTotalSize))));
                    sb.AppendLine(GenerateString(3, () => SafeFormatter.Format(StorageLocalization.Culture, StorageLocalization.Boot, volume.IsBoot)));
                    sb.AppendLine(GenerateString(3, () => SafeFormatter.Format(StorageLocalization.Culture, StorageLocalization.System, volume.IsSystem)));
                    // Only volumes that implement IVolumeMetadataVds get the VDS id, file system,
                    // type, flags and extent lines.
                    var vdsVolume = volume as IVolumeMetadataVds;
                    if (vdsVolume != null)
                    {
                        sb.AppendLine(GenerateString(3, () => SafeFormatter.Format(StorageLocalization.Culture, StorageLocalization.VdsId, vdsVolume.VdsVolume.Id)));
                        sb.AppendLine(GenerateString(3, () => SafeFormatter.Format(StorageLocalization.Culture, StorageLocalization.FileSystemType, vdsVolume.VdsVolume.FileSystemType)));
                        sb.AppendLine(GenerateString(3, () => SafeFormatter.Format(StorageLocalization.Culture, StorageLocalization.VolumeType, vdsVolume.VdsVolume.Type)));
                        sb.AppendLine(GenerateString(3, () => SafeFormatter.Format(StorageLocalization.Culture, StorageLocalization.Flags, vdsVolume.VdsVolume.Flags)));
                        sb.AppendLine(GenerateString(3, () => StorageLocalization.Extents));
                        // Extents from all plexes are flattened into one level-4 list, one line
                        // per extent, with no plex heading in between.
                        foreach (var plex in vdsVolume.VdsVolume.Plexes)
                            foreach (var extent in plex.Extents)
                                sb.AppendLine(GenerateString(4, () => SafeFormatter.Format(StorageLocalization.Culture, StorageLocalization.DiskVolumeIndexSizeOffset, extent.DiskId, extent.VolumeId, extent.MemberIndex, extent.Size, ByteCount.Format(extent.Size), extent.Offset, ByteCount.Format(extent.Offset))));
                    }
                    sb.AppendLine(GenerateString(3, () => StorageLocalization.DiskContainingAllOrPartOfTheVolume));
                    // A volume spread over several disks lists each disk name here, one per line.
                    foreach (var disk in volume.Disks)
                        sb.AppendLine(GenerateString(4, () => disk.Name));
                    sb.AppendLine();
                }

                sb.AppendLine(GenerateString(1, () => StorageLocalization.Disks));
                foreach (var disk in _disks)
                {
                    sb.AppendLine(GenerateString(2, () => disk.Name));
                    sb.AppendLine(GenerateString(3, () => SafeFormatter.Format(StorageLocalization.Culture, StorageLocalization.DiskId, disk.Id)));
                    sb.AppendLine(GenerateString(3, () => SafeFormatter.Format(StorageLocalization.Culture, StorageLocalization.DiskNumber, disk.Number)));
                    sb.AppendLine(GenerateString(3, () => SafeFormatter.Format(StorageLocalization.Culture, StorageLocalization.PartitionStyle, disk.PartitionStyle)));
                    sb.AppendLine(GenerateString(3, () => SafeFormatter.Format(StorageLocalization.Culture, StorageLocalization.DiskCapacity, disk.Capacity, ByteCount.Format(disk.Capacity))));
                    sb.AppendLine(GenerateString(3, () => SafeFormatter.Format(StorageLocalization.Culture, StorageLocalization.BytesPerSector, disk.BytesPerSector, ByteCount.Format(disk.BytesPerSector))));
                    // The VDS check uses the concrete DiskMetadataVds class, unlike the interface
                    // check for volumes, so other disk types never get the VDS lines.
                    var vdsDisk = disk as DiskMetadataVds;
                    if (vdsDisk != null)
                    {
                        sb.AppendLine(GenerateString(3, () => SafeFormatter.Format(StorageLocalization.Culture, StorageLocalization.VdsId, vdsDisk.VdsDisk.Id)));
                        sb.AppendLine(GenerateString(3, () => SafeFormatter.Format(StorageLocalization.Culture, StorageLocalization.DeviceType, vdsDisk.VdsDisk.DeviceType)));
                    }
                    // Display names are joined with a bare comma and no space. A disk with no
                    // volumes formats an empty string into the message.
                    var line = GenerateString(3, () => SafeFormatter.Format(StorageLocalization.Culture, StorageLocalization.VolumesOnThisDisk, string.Join(",", (disk.GetVolumes().Select(x => x.DisplayName)).ToArray())));
                    sb.AppendLine(line);
                    sb.AppendLine();
                }
            }
            catch (Exception ex)
            {
                // The exception text goes after whatever was already built, so the partial report
                // is kept rather than replaced.
                sb.AppendLine();
                sb.AppendLine(StorageLocalization.ExceptionThrownWhileBuildingString);
                sb.AppendLine(ex.ToString());
            }

            return sb.ToString();
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "That's correct")]
        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "Eisa",
    Justification = "That`s correct")]
        protected virtual void TryCollectCustomVolumes(IEnumerable<string> hardDiskVolumes)
        {
            // The steps run in a fixed order: prepare, UEFI, recovery, EISA. An exception in any
            // step skips the steps after it, but volumes already added stay in VolumesInternal.
            // The Stopwatch only feeds Trace timing.
            try
            {
                IList<GptPartition> uefiGptPartitions;
                IList<GptPartition> recoveryGptPartitions;
                IList<MbrPartition> recoveryMbrPartitions;
                IList<MbrPartition> eisaMbrPartitions;

                Stopwatch swatch = new Stopwatch();
                swatch.Start();

                swatch.Restart();
                PreparePartitionCollections(hardDiskVolumes, out uefiGptPartitions, out recoveryGptPartitions, out recoveryMbrPartitions, out eisaMbrPartitions);
                swatch.Stop();
                _logger.Trace("Try Collect and prepare special partitions lists time: {0}", swatch.Elapsed);
                swatch.Restart();
                TryCollectUefiVolumes(uefiGptPartitions);
                swatch.Stop();
                _logger.Trace("Try Collect Uefi Volumes time: {0}", swatch.Elapsed);

                swatch.Restart();
                TryCollectRecoveryVolumes(recoveryGptPartitions, recoveryMbrPartitions);
                swatch.Stop();
                _logger.Trace("Try Collect Recovery Volumes time: {0}", swatch.Elapsed);

                swatch.Restart();
                swatch.Restart();
                TryCollectEisaVolumes(eisaMbrPartitions);
                swatch.Stop();
                _logger.Trace("Try Collect Eisa Volumes time: {0}", swatch.Elapsed);
            }
            catch (Exception ex)
            {
                _logger.ErrorException(ex, "Failed to collect custom volumes. This is not fatal and should not break entire metadata process however protection abilities of custom partitions/volumes will be limited");
            }
        }

        protected void FixCsvVolumes()
        {
            // If the driver call fails, CsvCollectVolumes returns an empty list and this loop does
            // nothing.
            var csvVolumes = CsvCollectVolumes();
            foreach (var csvVolumeInfo in csvVolumes)
            {
                // Normalizes the driver's name to end in a backslash before comparing, because the
                // volume list's GuidName values are compared with that trailing form. For example,
                // \\?\Volume{x} becomes \\?\Volume{x}\. This changes the VolumeName object inside
                // csvVolumeInfo itself.
                if (!string.IsNullOrWhiteSpace(csvVolumeInfo.VolumeName.GuidName) &&
                    !csvVolumeInfo.VolumeName.GuidName.EndsWith("\\", StringComparison.OrdinalIgnoreCase))
                    csvVolumeInfo.VolumeName.GuidName = csvVolumeInfo.VolumeName.GuidName + "\\";

                // This comparison ignores case, unlike AddVolume. A CSV entry with no matching
                // volume is skipped.
                var correspondingMetadata = VolumesInternal.FirstOrDefault(x => x.Name.GuidName.Equals(csvVolumeInfo.VolumeName.GuidName, StringComparison.OrdinalIgnoreCase));
                if (correspondingMetadata != null)
                {
                    var csvMetadata = new CsvVolumeMetadata(Win32, correspondingMetadata, csvVolumeInfo);
                    // The wrapper is appended rather than put back in the original slot, so
                    // replaced volumes move to the end of the list and of Volumes.
                    VolumesInternal.Remove(correspondingMetadata);
                    VolumesInternal.Add(csvMetadata);
                }
            }
        }

        /// <summary>
        /// Standard dispose pattern: Dispose(true) for explicit disposal, and the finalizer call is
        /// suppressed so Dispose(false) does not run later.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~StorageMetadataBase()
        {
            Dispose(false);
        }

        /// <summary>
        /// The base holds nothing to release. Overrides get disposing == false when called from the
        /// finalizer.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }

        /// <summary>
        /// The default index is simply the partition number; partition 3 on disk 1 gives 3.
        /// Overrides can use the disk number and disk collection to compute something else.
        /// </summary>
        protected virtual uint GetVolumeIndex(uint partitionNumber, uint diskNumber, IEnumerable<IDiskMetadata> diskMetadataCollection)
        {
            return partitionNumber;
        }


        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "That`s correct")]
        protected IList<string> CollectDisksNames()
        {
            List<string> disks;
            try
            {
                disks = DeviceConfiguration.EnumPhysicalDisks();
            }
            catch (Exception ex)
            {
                _logger.WarnException(ex, "Cannot enumerate Physical Disks by Device Configuration...Get it by WMI.");
                disks = _wmiWrapper.Value.GetDiskDriveIds().ToList();
            }

            return disks;
        }


        [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Appleared after migration to latest CA")]
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "We need to catch them all")]
        [SuppressMessage("Microsoft.Design", "CA1021:AvoidOutParameters", Justification = "We need to get these values in the child code")]
        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "eisa",
    Justification = "That`s correct")]
        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "Eisa",
    Justification = "That`s correct")]
        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "As simple as possible")]
        protected void PreparePartitionCollections(IEnumerable<string> hardDiskVolumes,
            out IList<GptPartition> uefiGptPartitions,
            out IList<GptPartition> recoveryGptPartitions,
            out IList<MbrPartition> recoveryMbrPartitions,
            out IList<MbrPartition> eisaMbrPartitions)
        {
            // Phase one fills these working lists from each disk's partition table. Phase two
            // moves every entry that matches a volume into the out lists. Whatever stays behind is
            // logged as missing.
            var systemGptPartitions = new List<GptPartition>();
            var recoveryGptPartitionsTmp = new List<GptPartition>();
            var recoveryMbrPartitionsTmp = new List<MbrPartition>();
            var eisaMbrPartitionsTmp = new List<MbrPartition>();

            // Disks whose PartitionStyle is neither GPT nor MBR are skipped.
            foreach (var diskMetadata in Disks)
            {
                switch (diskMetadata.PartitionStyle)
                {
                    case PartitionStyle.Gpt:
                        {
                            // The layout is cast to the GPT type for GPT disks. A null layout hits
                            // continue, which moves to the next disk because the continue sits in
                            // the foreach around the switch.
                            var diskLayoutGpt = (DiskLayoutInfoGpt)Win32.GetDiskLayoutInformationEx(diskMetadata.Name);
                            if (diskLayoutGpt == null) continue;
                            // Both EFI system and BIOS boot partition types go into the same list,
                            // and later become UEFI volumes.
                            var systemPartitionsAndOthers =
                                from p in diskLayoutGpt.Partitions.Cast<PartitionInfoGpt>()
                                where p.PartitionType == GptPartitionType.PartitionSystem || p.PartitionType == GptPartitionType.PartitionBiosBoot
                                select new GptPartition()
                                {
                                    DiskMetadata = diskMetadata,
                                    PartitionInfo = p
                                };
                            systemGptPartitions.AddRange(systemPartitionsAndOthers);

                            var recoveryPartitions =
                                from p in diskLayoutGpt.Partitions.Cast<PartitionInfoGpt>()
                                where p.PartitionType == GptPartitionType.PartitionRecovery
                                select new GptPartition()
                                {
                                    DiskMetadata = diskMetadata,
                                    PartitionInfo = p
                                };
                            recoveryGptPartitionsTmp.AddRange(recoveryPartitions);
                        }
                        break;
                    case PartitionStyle.Mbr:
                        {
                            //MBR recovery partitions
                            var diskLayoutMbr = (DiskLayoutInfoMbr)Win32.GetDiskLayoutInformationEx(diskMetadata.Name);
                            // Same null handling as the GPT branch: the disk is skipped without
                            // touching any list.
                            if (diskLayoutMbr == null) continue;
                            var recoveryPartitionsMbr =
                                from p in diskLayoutMbr.Partitions.Cast<PartitionInfoMbr>()
                                where p.PartitionType == PartitionType.MsftRecovery
                                select new MbrPartition()
                                {
                                    DiskMetadata = diskMetadata,
                                    PartitionInfo = p
                                };
                            recoveryMbrPartitionsTmp.AddRange(recoveryPartitionsMbr);

                            //EISA partitions
                            var eisaPartitions =
                                from p in diskLayoutMbr.Partitions.Cast<PartitionInfoMbr>()
                                where p.PartitionType == (PartitionType)PartitonTypeEisa.EisaOika || p.PartitionType == (PartitionType)PartitonTypeEisa.EisaSystem
                                select new MbrPartition()
                                {
                                    DiskMetadata = diskMetadata,
                                    PartitionInfo = p
                                };
                            eisaMbrPartitionsTmp.AddRange(eisaPartitions);
                        }
                        break;
                }
            }

            // The out parameters are assigned only here, after the scan, so they always hold new
            // lists even when nothing matches.
            uefiGptPartitions = new List<GptPartition>();
            recoveryGptPartitions = new List<GptPartition>();
            recoveryMbrPartitions = new List<MbrPartition>();
            eisaMbrPartitions = new List<MbrPartition>();
            // Each entry in hardDiskVolumes is a volume device path tried against every pending
            // partition.
            foreach (var hardDiskVolume in hardDiskVolumes)
            {
                try
                {
                    var volumeDiskExtents = Win32.GetVolumeDiskExtents(hardDiskVolume);
                    // Only single-extent volumes are considered; spanned or striped volumes cannot
                    // match a partition here.
                    if (volumeDiskExtents.DiskExtents.Count == 1)
                    {
                        var extent = volumeDiskExtents.DiskExtents.Single();

                        // Matching uses disk number plus starting offset. For example, an extent
                        // on disk 0 at offset 1048576 matches a system partition on the disk whose
                        // Number is 0 with StartingOffset 1048576. If two pending entries shared
                        // both values, SingleOrDefault would throw, and the catch below would log
                        // it at Trace.
                        var uefiSystemPartition = systemGptPartitions.SingleOrDefault(p => p.PartitionInfo.StartingOffset == extent.StartingOffset && p.DiskMetadata.Number == extent.DiskNumber);
                        if (uefiSystemPartition != null)
                        {
                            uefiSystemPartition.DiskExtent = extent;
                            uefiSystemPartition.DeviceName = hardDiskVolume;
                            uefiGptPartitions.Add(uefiSystemPartition);
                            // Removing the matched entry means each partition is paired with at
                            // most one volume. It also lets the early exit below fire once
                            // everything is found.
                            systemGptPartitions.Remove(uefiSystemPartition);
                        }


                        // The four lookups are independent, so each one is checked against the
                        // same extent.
                        var recoveryPartition = recoveryGptPartitionsTmp.SingleOrDefault(p => p.PartitionInfo.StartingOffset == extent.StartingOffset && p.DiskMetadata.Number == extent.DiskNumber);
                        if (recoveryPartition != null)
                        {
                            recoveryPartition.DiskExtent = extent;
                            recoveryPartition.DeviceName = hardDiskVolume;
                            recoveryGptPartitions.Add(recoveryPartition);
                            recoveryGptPartitionsTmp.Remove(recoveryPartition);
                        }

                        var recoveryPartitionMbr = recoveryMbrPartitionsTmp.SingleOrDefault(p => p.PartitionInfo.StartingOffset == extent.StartingOffset && p.DiskMetadata.Number == extent.DiskNumber);
                        if (recoveryPartitionMbr != null)
                        {
                            recoveryPartitionMbr.DiskExtent = extent;
                            recoveryPartitionMbr.DeviceName = hardDiskVolume;
                            recoveryMbrPartitions.Add(recoveryPartitionMbr);
                            recoveryMbrPartitionsTmp.Remove(recoveryPartitionMbr);
                        }

                        var eisaPartitionMbr = eisaMbrPartitionsTmp.SingleOrDefault(p => p.PartitionInfo.StartingOffset == extent.StartingOffset && p.DiskMetadata.Number == extent.DiskNumber);
                        if (eisaPartitionMbr != null)
                        {
                            eisaPartitionMbr.DiskExtent = extent;
                            eisaPartitionMbr.DeviceName = hardDiskVolume;
                            eisaMbrPartitions.Add(eisaPartitionMbr);
                            eisaMbrPartitionsTmp.Remove(eisaPartitionMbr);
                        }
                    }
                }
                catch (Exception ex)
                {
                    _logger.TraceException(ex, "Something goes wrong while getting a device for partition. Probably device '{0}' does not exist", hardDiskVolume);
                }

                // Stops scanning volumes as soon as every pending list is empty, so the remaining
                // device paths are never queried.
                if (!(systemGptPartitions.Any() || recoveryGptPartitionsTmp.Any() || recoveryMbrPartitionsTmp.Any() || eisaMbrPartitionsTmp.Any()))
                    break;
            }

            // Leftovers are partitions found on disk for which no single-extent volume was found.
            // Only a warning is logged, and they are left out of the out lists.
            foreach (var missingSystemGptPartition in systemGptPartitions)
            {
                _logger.Warn("Failed to find system GPT partition {0} '{1}'", missingSystemGptPartition.PartitionInfo.Name, missingSystemGptPartition.PartitionInfo.PartitionId);
            }
            foreach (var missingRecoveryGptPartition in recoveryGptPartitionsTmp)
            {
                _logger.Warn("Failed to find recovery GPT partition {0} '{1}'", missingRecoveryGptPartition.PartitionInfo.Name, missingRecoveryGptPartition.PartitionInfo.PartitionId);
            }
            foreach (var missingRecoveryMbrPartition in recoveryMbrPartitionsTmp)
            {
                _logger.Warn("Failed to find recovery MBR partition with offset {0} and disk number {1}", missingRecoveryMbrPartition.PartitionInfo.StartingOffset, missingRecoveryMbrPartition.DiskMetadata.Number);
            }
            foreach (var missingeisaMbrPartition in eisaMbrPartitionsTmp)
            {
                _logger.Warn("Failed to find Eisa MBR partition with offset {0} and disk number {1}", missingeisaMbrPartition.PartitionInfo.StartingOffset, missingeisaMbrPartition.DiskMetadata.Number);
            }
        }

        /// <summary>
        /// DeviceName and DiskExtent were set during matching in PreparePartitionCollections, so
        /// only matched partitions reach here.
        /// </summary>
        private void TryCollectUefiVolumes(IEnumerable<GptPartition> uefiGptPartitions)
        {
            foreach (var partition in uefiGptPartitions)
            {
                var volumeMetadata = new UefiVolumeMetadata(partition.PartitionInfo, partition.DiskMetadata, partition.DeviceName, partition.DiskExtent, Win32, GetVolumeIndex(partition.PartitionInfo.PartitionNumber, partition.DiskMetadata.Number, Disks));
                AddVolume(volumeMetadata);
            }
        }

        private void TryCollectRecoveryVolumes(IEnumerable<GptPartition> recoveryGptPartitions, IEnumerable<MbrPartition> recoveryMbrPartitions)
        {
            foreach (var partition in recoveryGptPartitions)
            {
                // The GPT recovery volume name is built from the partition GUID in the
                // \\?\Volume{GUID}\ form, not looked up from the device path.
                var volumeName = new VolumeName(@"\\?\Volume{" + partition.PartitionInfo.PartitionId + @"}\");
                var volumeMetadata = new RecoveryVolumeMetadataGpt(partition.PartitionInfo, partition.DiskMetadata, volumeName.GuidName, partition.DiskExtent, Win32, GetVolumeIndex(partition.PartitionInfo.PartitionNumber, partition.DiskMetadata.Number, Disks));
                AddVolume(volumeMetadata);
            }
            foreach (var partition in recoveryMbrPartitions)
            {
                // Keeps only the last path segment of the device name and rebuilds it as an NT
                // device path. For example, ...\HarddiskVolume4\ becomes \Device\HarddiskVolume4.
                var deviceFullName = partition.DeviceName.TrimEnd('\\').Split('\\').Last();
                deviceFullName = string.Format(CultureInfo.InvariantCulture, "\\Device\\{0}", deviceFullName);//HardDiskVolume1
                // The GUID name and file system are then queried through Win32. If either call
                // throws, the exception propagates to TryCollectCustomVolumes, which skips the
                // remaining recovery and EISA volumes.
                var volumeName = Win32.GetVolumeNameForVolumeDeviceName(deviceFullName).GuidName;
                var fileSystemType = FileSystemTypeConverter.ToFileSystemType(Win32.GetVolumeGeneralInformation(volumeName).FileSystemName);
                var volumeMetadata = new RecoveryVolumeMetadataMbr(partition.PartitionInfo, partition.DiskMetadata, volumeName, partition.DiskExtent, Win32, GetVolumeIndex(partition.PartitionInfo.PartitionNumber, partition.DiskMetadata.Number, Disks), fileSystemType);
                AddVolume(volumeMetadata);
            }

        }


        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Eisa", Justification = "That`s correct")]
        private void TryCollectEisaVolumes(IEnumerable<MbrPartition> eisaMbrPartitions)
        {
            // The device path is passed straight through, as it is for UEFI volumes. Only MBR
            // recovery partitions are resolved to a GUID name.
            foreach (var partition in eisaMbrPartitions)
            {
                var volumeMetadata = new EisaVolumeMetadata(partition.PartitionInfo, partition.DiskMetadata, partition.DeviceName, partition.DiskExtent, Win32, GetVolumeIndex(partition.PartitionInfo.PartitionNumber, partition.DiskMetadata.Number, Disks));
                AddVolume(volumeMetadata);
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "I need all")]
        private IEnumerable<CsvVolumeInfo> CsvCollectVolumes()
        {
            try
            {
                // The driver's enumerable is returned as is. Any exception is logged at Debug and
                // replaced with an empty list, so FixCsvVolumes does nothing.
                return DriverApi.CsvEnumVolumes();
            }
            catch (Exception ex)
            {
                _logger.DebugException(ex, "Failed to retrieve csv volume");
            }
            return new List<CsvVolumeInfo>();
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "This is intentional")]
        private static string GenerateString(int indentLevel, Func<string> generator)
        {
            var sb = new StringBuilder();
            // Decrements the local copy of indentLevel, adding two spaces per level; level 3 gives
            // six spaces. Zero or a negative level adds none.
            while (indentLevel-- > 0)
            {
                sb.Append("  ");
            }

            try
            {
                // Only the generator is guarded. When it throws, the line keeps its indent and
                // shows the localized error text with the exception message.
                sb.Append(generator.Invoke());
            }
            catch (Exception ex)
            {
                sb.AppendFormat(StorageLocalization.Culture, StorageLocalization.Error, ex.Message);
            }
            return sb.ToString();
        }

        /// <summary>
        /// GPT partition table entry paired with the volume that sits on it.
        /// </summary>
        protected class GptPartition : Partition
        {
            public PartitionInfoGpt PartitionInfo { get; set; }
        }

        /// <summary>
        /// MBR partition table entry paired with the volume that sits on it.
        /// </summary>
        protected class MbrPartition : Partition
        {
            public PartitionInfoMbr PartitionInfo { get; set; }
        }

        /// <summary>
        /// DiskMetadata is set when the partition is read from the layout. DiskExtent and
        /// DeviceName are filled only when a matching volume is found.
        /// </summary>
        protected class Partition
        {
            public IDiskMetadata DiskMetadata { get; set; }

            public IDiskExtent DiskExtent { get; set; }

            public string DeviceName { get; set; }
        }
    }
}
