using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Replay.Common.Containers.Implementation.Buffers;
using Replay.Common.Contracts.Diagnostics.O3EDiagnosticsService;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Storage;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Win32Api;
using Replay.Common.Contracts.Win32Api.NativeTypes;
using Replay.Common.Implementation.Virtualization.Azure;
using Replay.Common.VddkApi.Contracts.Exceptions;
using Replay.Logging;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Containers.Contracts.Buffers;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Implementation.VolumesAndDisksWorker;
using Replay.Common.Contracts.VolumesAndDisksWorker;

namespace Replay.Common.Implementation.Virtualization
{
    /// <summary>
    ///     Represents a mechanism to build a virtual machine with the specified source volumes and source disks
    /// </summary>
    public abstract class VirtualMachineBuilderBase : VolumesAndDisksWorker<BuilderSourceDisk, BuilderSourceVolume>, IVirtualMachineBuilder
    {
        /// <summary>
        ///     The maximum number of pending write operations that can be queued by the volume/disk reader before being written
        /// </summary>
        public const uint MaxQueuedWriteOperations = 64;

        /// <summary>
        ///     The number of milliseconds between progress updates
        /// </summary>
        public const int ProgressUpdateIntervalMilliseconds = 1000;

        /// <summary>
        ///     The name of the custom disk metadata
        /// </summary>
        public const string CustomDiskMetadataName = @"customDiskMetadata";

        /// <summary>
        ///     The name of the custom volume metadata
        /// </summary>
        public const string CustomVolumeMetadataName = @"customVolumeMetadataName";

        /// <summary>
        ///     The name of the flag indicating the disk property "Is system flag"
        /// </summary>
        public const string SystemDiskFlagName = @"systemDiskFlag";

        /// <summary>
        ///     The maximum number of 8K blocks that can usually be transferred at once
        /// </summary>
        public static readonly ulong MaxBlockRangeSize;

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private readonly IDiskReader _diskReader;
        private readonly IVolumeReader _volumeReader;
        private readonly IVirtualDiskWriter _virtualDiskWriter;
        private readonly IWin32 _win32;
        private IVirtualMachine _virtualMachine;
        private AdHocBufferAllocator<byte> _bufferAllocator;
        private IVirtualDiskSet _virtualDiskSet;
        private IVirtualMachineDisksHandle _disksHandle;
        private ulong _totalBytesToProcess;
        private ulong _totalBytesProcessed;
        private BlockingCollection<DiskWriteCommand> _writeCommandCollection;
        private Task _virtualDiskWriterTask;
        private ExportPhase _exportPhase;

        static VirtualMachineBuilderBase()
        {
            // Get the maximum 8K block range that can be read
            ulong maxChunkSize;
            if (!UInt64.TryParse(ConfigurationManager.AppSettings["ExportMaxChunkSize"], NumberStyles.Integer,
                CultureInfo.InvariantCulture, out maxChunkSize))
            {
                maxChunkSize = 8388608; // 8MB
            }
            // Converts the configured byte size into a count of 8 KB blocks. The default 8388608
            // bytes gives 1024 blocks, and a configured value below 8192 gives 0. Invalid or
            // missing settings fall back to 8 MB.
            MaxBlockRangeSize = maxChunkSize / 8192;
        }

        /// <summary>
        ///     Initializes a new instance of the <see cref="VirtualMachineBuilderBase" /> class.
        /// </summary>
        /// <param name="diskReader">The disk reader to use to read disks</param>
        /// <param name="volumeReader">The volume reader to use to read volumes</param>
        /// <param name="virtualDiskWriter">The virtual disk writer to use to write virtual disks</param>
        /// <param name="win32">The wrapper for <c>Win32</c> APIs to use to operate on devices</param>
        /// <param name="virtualMachine">The target virtual machine</param>
        /// <param name="cancellationToken">The cancellation token used to cancel the operation</param>
        protected VirtualMachineBuilderBase(IDiskReader diskReader, IVolumeReader volumeReader,
            IVirtualDiskWriter virtualDiskWriter, IWin32 win32, IVirtualMachine virtualMachine,
            CancellationToken cancellationToken) : base(cancellationToken)
        {
            _diskReader = diskReader;
            _volumeReader = volumeReader;
            _virtualDiskWriter = virtualDiskWriter;
            _win32 = win32;
            _virtualMachine = virtualMachine;

            // Each buffer holds one full block range plus 64 KB of headroom. With the default that
            // is 8192 * 1024 + 65536 = 8454144 bytes. The (uint) casts overflow silently if
            // ExportMaxChunkSize is near 4 GB or more.
            _bufferAllocator = new AdHocBufferAllocator<byte>(8192u * (uint)MaxBlockRangeSize + 65536u, 0, 128);
        }

        /// <summary>
        ///     Gets the total number of bytes that will need to be processed before the operation is completed
        /// </summary>
        public override ulong TotalBytesToProcess
        {
            get { return _totalBytesToProcess; }
        }

        /// <summary>
        ///     Gets the total number of bytes that have been processed (written) so far
        /// </summary>
        public override ulong TotalBytesProcessed
        {
            get { return _totalBytesProcessed; }
        }

        /// <summary>
        ///     Gets or sets the virtual machine handle
        /// </summary>
        protected IVirtualMachineDisksHandle DisksHandle
        {
            get { return _disksHandle; }
            set { _disksHandle = value; }
        }

        /// <summary>
        ///     Updates the driver change log file of the specified volume on the target
        /// </summary>
        /// <param name="volumeMetadata">The metadata of the volume whose driver change log file to update</param>
        /// <param name="blocksToCopy">The bitmap that specifies which blocks were copied</param>
        /// <param name="driverChangeLogFileLogicalExtents">A sequence that represents the logical extents of the driver change log file</param>
        protected abstract void UpdateDriverChangeLogFile(IVolumeMetadata volumeMetadata, IBitmap blocksToCopy, IEnumerable<Tuple<ulong, ulong>> driverChangeLogFileLogicalExtents);

        /// <summary>
        ///     Gets the custom metadata for the specified volume from the target virtual machine
        /// </summary>
        /// <param name="volumeMetadata">The metadata of the volume whose custom metadata to get</param>
        /// <returns>The custom metadata for the volume or <c>null</c> if no custom metadata is found</returns>
        public string GetVolumeCustomMetadata(IVolumeMetadata volumeMetadata)
        {
            _logger.Debug("Getting custom volume metadata for volume '{0}'", volumeMetadata.DisplayName);

            EnsureDisksHandleOpened();
            var virtualDisks = GetVirtualDisksForVolume(volumeMetadata);

            // Get the custom metadata from all virtual disks that the volume references - they should all contain the
            // same value
            string customMetadata = null;
            foreach (var virtualDisk in virtualDisks)
            {
                // The key is per volume name, so several volumes can store metadata on the same
                // virtual disk without colliding.
                var volumeCustomMetadataName = CustomVolumeMetadataName + volumeMetadata.Name;
                var diskCustomMetadata = virtualDisk.ReadCustomMetadata(VirtualDiskTarget.Data, volumeCustomMetadataName);
                if (customMetadata == null)
                {
                    customMetadata = diskCustomMetadata;
                }
                else if (customMetadata != diskCustomMetadata)
                {
                    // This is unexpected; throw an exception to indicate this
                    _logger.Debug(
                        "Reading custom metadata for volume '{0}'. Multiple virtual disks contain different values for this metadata: '{1}' and '{2}'. Throwing an exception to indicate the conflict",
                        volumeMetadata.DisplayName, diskCustomMetadata, customMetadata);
                    throw new ArgumentException(VirtualizationLocalization.CustomVolMetadataMismatchBetweenDisks);
                }
            }

            _logger.Debug("Got custom metadata '{0}' for volume '{1}'", customMetadata, volumeMetadata.DisplayName);
            return customMetadata;
        }

        /// <summary>
        ///     Sets the custom metadata for the specified volume in the target virtual machine
        /// </summary>
        /// <param name="volumeMetadata">The metadata of the volume whose custom metadata to get</param>
        /// <param name="customMetadata">The value of the custom metadata (pass <c>null</c> or empty to clear it)</param>
        public void SetVolumeCustomMetadata(IVolumeMetadata volumeMetadata, string customMetadata)
        {
            // The builder matches by reference equality on the metadata instance, not by value.
            if (!SourceVolumes.Any(x => x.Metadata == volumeMetadata))
            {
                throw new ArgumentException(VirtualizationLocalization.TheSpecifiedVolumeHasntAdded);
            }

            EnsureDisksHandleOpened();
            var virtualDisks = GetVirtualDisksForVolume(volumeMetadata);
            foreach (var virtualDisk in virtualDisks)
            {
                var volumeCustomMetadataName = CustomVolumeMetadataName + volumeMetadata.Name;
                virtualDisk.WriteCustomMetadata(VirtualDiskTarget.Data, volumeCustomMetadataName, customMetadata);
            }
        }

        /// <summary>
        ///     Adds the specified volume to the virtual machine construction volume set
        /// </summary>
        /// <param name="volumeMetadata">The metadata of the volume to add to the set</param>
        public override void AddVolume(IVolumeMetadata volumeMetadata)
        {
            _logger.Debug("Adding volume '{0}' to virtual machine '{1}'", volumeMetadata.DisplayName, _virtualMachine.Location.Name);

            base.AddVolume(volumeMetadata);
        }

        /// <summary>
        ///     Sets the blocks to copy in a volume that was previously added to this instance
        /// </summary>
        /// <param name="volumeMetadata">The metadata of the volume whose blocks to copy to set</param>
        /// <param name="volume">The volume instance whose blocks are to be copied</param>
        /// <param name="blocksToCopy">The bitmap that specifies which blocks to copy (<c>1</c> = copy block, <c>0</c> = do not copy block)</param>
        public void SetVolumeBlocksToCopy(IVolumeMetadata volumeMetadata, IVolume volume, IBitmap blocksToCopy)
        {
            var sourceVolume = SourceVolumes.Single(x => x.Metadata == volumeMetadata);
            sourceVolume.Volume = volume;
            sourceVolume.BlocksToCopy = blocksToCopy;
        }

        /// <summary>
        ///     Gets the custom metadata for the specified disk from the target virtual machine
        /// </summary>
        /// <param name="diskMetadata">The metadata of the disk whose custom metadata to get</param>
        /// <returns>The custom metadata for the disk or <c>null</c> if no custom metadata is found</returns>
        public string GetDiskCustomMetadata(IDiskMetadata diskMetadata)
        {
            EnsureDisksHandleOpened();
            var disk = DisksHandle.GetDisk(GetDiskNameForDisk(diskMetadata));
            var diskCustomMetadata = disk.ReadCustomMetadata(VirtualDiskTarget.Data, CustomDiskMetadataName);
            return diskCustomMetadata;
        }

        /// <summary>
        ///     Sets the custom metadata for the specified disk in the target virtual machine
        /// </summary>
        /// <param name="diskMetadata">The metadata of the disk whose custom metadata to set</param>
        /// <param name="customMetadata">The value of the custom metadata (pass <c>null</c> or empty to clear it)</param>
        public void SetDiskCustomMetadata(IDiskMetadata diskMetadata, string customMetadata)
        {
            if (!SourceDisks.Any(x => x.Metadata == diskMetadata))
            {
                throw new ArgumentException(VirtualizationLocalization.TheSpecifiedDiskHasntAddedToBuilder);
            }

            EnsureDisksHandleOpened();
            var disk = DisksHandle.GetDisk(GetDiskNameForDisk(diskMetadata));
            // The system flag is rewritten on every call, derived from the disk's volumes, and
            // stored as "True" or "False".
            var isSystem = diskMetadata.GetVolumes().Any(v => v.IsSystem);
            disk.WriteCustomMetadata(VirtualDiskTarget.Data, CustomDiskMetadataName, customMetadata);
            disk.WriteCustomMetadata(VirtualDiskTarget.Data, SystemDiskFlagName, isSystem.ToString());
        }

        /// <summary>
        ///     Adds the specified disk to the virtual machine
        /// </summary>
        /// <param name="diskMetadata">The metadata of the disk to add to the set</param>
        public override void AddDisk(IDiskMetadata diskMetadata)
        {
            _logger.Debug("Adding disk '{0}' to virtual machine '{1}'", diskMetadata.Name, _virtualMachine.Location.Name);
            base.AddDisk(diskMetadata);
        }

        /// <summary>
        ///     Sets the sectors to copy in a disk that was previously added to this instance
        /// </summary>
        /// <param name="diskMetadata">The metadata of the disk whose sectors to copy to set</param>
        /// <param name="forceRecreate">
        ///     A value indicating whether the disk should be recreated even the target already exists
        ///     and contains a disk with the same number
        /// </param>
        /// <param name="disk">The disk instance whose blocks are to be copied</param>
        /// <param name="sectorsToCopy">The bitmap that specifies which sectors to copy (<c>1</c> = copy sector, <c>0</c> = do not copy sector)</param>
        public void SetDiskSectorsToCopy(IDiskMetadata diskMetadata, bool forceRecreate, IDisk disk, IBitmap sectorsToCopy)
        {
            var sourceDisk = SourceDisks.Single(x => x.Metadata == diskMetadata);
            sourceDisk.ForceRecreateDisk = forceRecreate;
            sourceDisk.Disk = disk;
            sourceDisk.SectorsToCopy = sectorsToCopy;
        }

        /// <summary>
        ///     Prepares to build the target virtual machine (creates all the virtual disks etc.)
        /// </summary>
        /// <param name="context">The diagnostic context.</param>
        /// <exception cref="InvalidOperationException">
        ///     One or more of the disks added to this instance was never details of the disk or the blocks to be copied set via
        ///     <see cref="SetDiskSectorsToCopy" />
        ///     <para>-or-</para>
        ///     One or more of the volumes added to this instance was never details of the volume or the blocks to be copied set
        ///     via <see cref="SetVolumeBlocksToCopy" />
        /// </exception>
        public override void Prepare(IDiagnosticContext context)
        {
            // Any handle left open would block the VM from deleting or creating disks below.
            EnsureDisksHandleClosed();
            _logger.Debug("Preparing to build VM '{0}'", _virtualMachine.Location.Name);

            // Check that every source disk and volume has its details set
            foreach (var disk in SourceDisks)
            {
                if (disk.Disk == null || disk.SectorsToCopy == null)
                {
                    _logger.Error("Disk '{0}' is missing a disk object or sectors to copy bitmap", disk.Metadata.Name);
                    throw new InvalidOperationException(VirtualizationLocalization.AtLeastOneSourceDiskMissingDiskObjOrSectToCopy);
                }
            }
            foreach (var volume in SourceVolumes)
            {
                if (volume.Volume == null || volume.BlocksToCopy == null)
                {
                    _logger.Error("Volume '{0}' is missing a volume object or blocks to copy bitmap", volume.Metadata.Name);
                    throw new InvalidOperationException(VirtualizationLocalization.AtLeastOneSourceVolumeMissObjOrBlockCopy);
                }
            }

            // The base preparation runs only after validation, since it presumably relies on the
            // disk and volume objects and bitmaps being set.
            base.Prepare(context);

            var diskExportInfos = PrepareVirtualDiskExportInfos();

            // Calculate the total number of bytes that need to be exported
            _totalBytesToProcess = diskExportInfos.Aggregate(0UL, (running, info) => running + info.BytesToExport);
            _logger.Debug("A total of {0} to export", ByteCount.Format(_totalBytesToProcess));

            // Ask the virtual machine to verify that it can be constructed with the specified disks
            _virtualMachine.VerifyVirtualDisksExportInfo(diskExportInfos);

            // The disks are created only after the VM has accepted the export infos, so a rejected
            // layout leaves the target unchanged.
            CreateVirtualDisks();
        }

        /// <summary>
        ///     Removes the target virtual machine in preparation for cancellation
        /// </summary>
        public void RemoveMachine()
        {
            EnsureDisksHandleClosed();

            _logger.Debug("Canceled virtual machine has no opened handles for disks. Removing...");
            _virtualMachine.Remove();
        }

        /// <summary>
        ///     Starts working until either it's finished or it's cancelled
        /// </summary>
        /// <param name="context">The diagnostic context.</param>
        public override void Start(IDiagnosticContext context)
        {
            if (!SourceDisks.Any() || !SourceVolumes.Any())
            {
                throw new InvalidOperationException(VirtualizationLocalization.UnableToStartVmConstrctWitoutDiskAndVol);
            }

            var volumeDisplayNames = @"'" + String.Join(@"','",
                SourceVolumes.Select(x => x.Metadata.DisplayName)) + @"'";
            var diskNames = @"'" + String.Join(@"','",
                SourceDisks.Select(x => x.Metadata.Name)) + @"'";

            _exportPhase = ExportPhase.Exporting;
            _logger.Info("Starting construction of VM '{0}' with volumes {1} and disks {2} at target path '{3}'", _virtualMachine.Location.Name,
                volumeDisplayNames, diskNames, _virtualMachine.Location.Description);

            base.Start(context);

            var virtualMachineName = _virtualMachine.Location.Name;
            // These continuations capture the names computed here, so the logs show the state at
            // start time.
            WorkerTask.ContinueWith(
                antecedent =>
                    _logger.ErrorException(antecedent.Exception,
                        @"Building VM '{0}' with volumes '{1}' and disks '{2}' failed", virtualMachineName,
                        volumeDisplayNames, diskNames), TaskContinuationOptions.OnlyOnFaulted);
            WorkerTask.ContinueWith(
                antecedent =>
                    _logger.Info(@"Building VM '{0}' with volumes '{1}' and disks '{2}' cancelled", virtualMachineName,
                        volumeDisplayNames, diskNames), TaskContinuationOptions.OnlyOnCanceled);
            // Only when the worker faults or is cancelled does this mark every per-disk and
            // per-volume task, so no waiter hangs. ExecuteSynchronously makes it run immediately
            // on completion.
            WorkerTask.ContinueWith(
                antecedent => {
                    foreach (var disk in SourceDisks) {
                        disk.WorkerTaskCompletionSource.TrySetFromTask(antecedent);
                    }
                    foreach (var volume in SourceVolumes) {
                        volume.WorkerTaskCompletionSource.TrySetFromTask(antecedent);
                    }
                }, TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.ExecuteSynchronously);
            // This one reads the live field and _totalBytesProcessed when it runs.
            // IgnoreExceptions keeps a logging failure from becoming unobserved.
            WorkerTask.ContinueWith(
                antecedent =>
                    _logger.Info("Building VM '{0}' with volumes '{1}' and disks '{2}' completed successfully; {3} exported", _virtualMachine.Location.Name,
                        volumeDisplayNames, diskNames, ByteCount.Format(_totalBytesProcessed)), TaskContinuationOptions.OnlyOnRanToCompletion).IgnoreExceptions();
        }

        /// <summary>
        /// Takes a snapshot of the target virtual machine
        /// </summary>
        public void TakeSnapshot()
        {
            EnsureDisksHandleClosed();
            _virtualMachine.TakeSnapshot();
        }

        /// <summary>
        /// Clears a snapshot of the target virtual machine
        /// </summary>
        public void ClearSnapshot()
        {
            EnsureDisksHandleClosed();
            _virtualMachine.ClearSnapshot();
        }

        /// <summary>
        ///     Corrects the geometry (cylinders, heads, sectors) of the disk entries in the Master Boot Record (MBR)
        /// </summary>
        /// <param name="disk"></param>
        /// <exception cref="ArgumentException">
        ///     The disk has not been added to the builder
        ///     <para>-or-</para>
        ///     No snapshot found for the disk
        /// </exception>
        public void CorrectDiskGeometryOnMasterBootRecord(IDiskMetadata disk)
        {
            EnsureDisksHandleOpened();
            var virtualDisk = DisksHandle.GetDisk(GetDiskNameForDisk(disk));

            // Verify disk exists and get the snapshot disk
            if (virtualDisk == null)
            {
                throw new ArgumentException(VirtualizationLocalization.TheSpecifiedDiskHasntAdded, @"disk");
            }
            // Azure disks may lack a snapshot; their base file is edited instead. Other disks must
            // have a snapshot or the call is rejected.
            var isAzureDisk = virtualDisk is WindowsAzureVhdVirtualDisk;
            var fileName = virtualDisk.SnapshotFileName;
            if (!virtualDisk.HasSnapshot)
            {
                if (!isAzureDisk)
                {
                    throw new ArgumentException(VirtualizationLocalization.CouldNotFindSSForSpecDisk, @"disk");
                }
                fileName = virtualDisk.BaseFileName;
            }

            _logger.Debug("Correcting disk geometry on MBR disk '{0}' file '{1}'", disk.Name, fileName);

            // Read the sector with the partition table
            using (var buffer = _bufferAllocator.Get())
            {
                try
                {
                    // The read-modify-write of sector 0 runs inside one batch. EndBatch in the
                    // finally runs even on the early return for a bad signature.
                    virtualDisk.BeginBatch(VirtualDiskTarget.Metadata);
                    var sectorSize = virtualDisk.SectorSize;
                    virtualDisk.Read(VirtualDiskTarget.Metadata, 0, 1, sectorSize, buffer);

                    // Deserialize the MBR and verify the signature
                    var mbr = buffer.ReadStructure<MasterBootRecord>();
                    // Without a valid MBR signature the sector is left untouched and only a
                    // warning is logged. For example, a GPT or blank disk is not an error here.
                    if (mbr.Signature != MasterBootRecord.MbrSignature)
                    {
                        _logger.Warn(
                            "Unable to correct disk geometry on MBR at '{0}' because the MBR signature is not valid.  Expecting 0x{1:x}, got 0x{2:x}",
                            fileName, MasterBootRecord.MbrSignature, mbr.Signature);
                        return;
                    }

                    var partitionEntries = mbr.GetPartitionTables();
                    for (int i = 0; i < partitionEntries.Count(); i++)
                    {
                        // Partition numbers passed for logging are 1-based; table indexes are
                        // 0-based.
                        var existingTableEntry = CorrectPartitionTable(disk, i + 1, partitionEntries[i]);
                        mbr.SetPartitionTable(i, existingTableEntry);
                    }

                    // Write the sector back to the disk
                    buffer.WriteStructure(ref mbr);
                    virtualDisk.Write(VirtualDiskTarget.Metadata, 0, 1, sectorSize, buffer);

                    _logger.Debug("Corrected disk geometry on MBR disk '{0}' file '{1}'", disk.Name, fileName);
                }
                finally
                {
                    virtualDisk.EndBatch();
                }
            }
        }

        /// <summary>
        ///     Corrects the boot sector of the boot disk volume with the correct disk geometry for the target virtual machine
        /// </summary>
        /// <param name="volume"></param>
        /// <param name="mountPoint">
        ///     The mount point of the volume on the local machine from which to read the boot sector to
        ///     correct
        /// </param>
        public void CorrectDiskGeometryOnBootSector(IVolumeMetadata volume, VolumeName mountPoint)
        {
            _logger.Debug("Correcting disk geometry on boot sector for volume '{0}'", volume.DisplayName);

            // This happens only if the builder is forwarded volume information as the result of a single-volume transfer
            if (!volume.Disks.Any())
            {
                throw new ArgumentException(VirtualizationLocalization.SpecVolumeHasntDiskWithVolData, @"volume");
            }

            // Verify the sector size is at least the size of an NTFS boot block
            var bytesPerSector = volume.Disks.Single().BytesPerSector;
            if (bytesPerSector < (ulong)Marshal.SizeOf(typeof(NtfsBootBlock)))
            {
                throw new ArgumentException(VirtualizationLocalization.TheReceivedDiskSectorSizeLessNtfsBootBlockSize, @"volume");
            }

            // Read the original boot block from the volume
            using (var buffer = _bufferAllocator.Get())
            {
                using (var handle = _win32.OpenFileForRead(mountPoint.GuidName, handleIsAsync: true))
                {
                    // The sector is read and written through the local mount point, not the
                    // virtual disk, so the volume must be mounted locally.
                    handle.StartRead(buffer, 0, 0, bytesPerSector).Wait();
                }
                var bootBlock = buffer.ReadStructure<NtfsBootBlock>();

                // Edit the boot block and write it back to the same volume
                _logger.Debug("Changing boot block from {0}/{1} heads/sectors to {2}/{3} heads/sectors",
                    bootBlock.Heads, bootBlock.SectorsPerTrack, _virtualMachine.HeadsPerCylinder, _virtualMachine.SectorsPerHead);
                // Only heads and sectors per track are changed; every other boot-block field is
                // written back as read.
                if (bootBlock.Heads != _virtualMachine.HeadsPerCylinder)
                {
                    _logger.Info(
                        "The source machine has '{0}' heads per cylinder, at the same the target VM should have '{1}' heads per cylinder.The original value will be changed.",
                        bootBlock.Heads, _virtualMachine.HeadsPerCylinder);
                    bootBlock.Heads = _virtualMachine.HeadsPerCylinder;
                }
                if (bootBlock.SectorsPerTrack != _virtualMachine.SectorsPerHead)
                {
                    _logger.Info(
                        "The source machine has '{0}' sectors per track, at the same the target VM should have '{1}' sectors per track.The original value will be changed.",
                        bootBlock.SectorsPerTrack, _virtualMachine.SectorsPerHead);
                    bootBlock.SectorsPerTrack = _virtualMachine.SectorsPerHead;
                }
                buffer.WriteStructure(ref bootBlock);
                using (var handle = _win32.OpenFileForWrite(mountPoint.GuidName, handleIsAsync: true))
                {
                    handle.StartWrite(buffer, 0, 0, bytesPerSector).Wait();
                }
            }
        }

        /// <summary>
        ///     Writes post-processing changes of the volume to the target virtual disks
        /// </summary>
        /// <param name="volumeMetadata">The metadata of the volume whose blocks to copy to set</param>
        /// <param name="volume">The volume instance whose blocks are to be copied</param>
        /// <param name="driverChangeLogFileLogicalExtents">
        ///     A sequence that represents the logical extents of the driver change log file
        ///     <para>-or-</para>
        ///     <c>null</c> if the driver change log file is not used
        /// </param>
        /// <param name="blocksToCopy">The bitmap that specifies which blocks to copy (<c>1</c> = copy block, <c>0</c> = do not copy block)</param>
        public void WritePostProcessingChangesToVolume(IVolumeMetadata volumeMetadata, IVolume volume, IEnumerable<Tuple<ulong, ulong>> driverChangeLogFileLogicalExtents, IBitmap blocksToCopy)
        {
            var sourceVolume = SourceVolumes.Single(x => x.Metadata == volumeMetadata);
            sourceVolume.Volume = volume;
            sourceVolume.BlocksToCopy = blocksToCopy;
            // Estimated as set bits times MaxBlockSize, used only for the throughput log.
            var postProcessedBytes = blocksToCopy.CountSetBits() * MaxBlockSize;

            var volumeDisplayNames = @"'" + String.Join(@"','",
                SourceVolumes.Select(x => x.Metadata.DisplayName)) + @"'";
            using (NDC.Push(@"Writing post-processing changes to volume {0}", volumeDisplayNames))
            {
                // The builder closes any handle left from earlier steps so the post-processing
                // writer gets a handle opened fresh by WriteChangedBlocksToVolume.
                EnsureDisksHandleClosed();

                // Write the changed blocks
                var sw = new Stopwatch();
                sw.Start();
                WriteChangedBlocksToVolume(sourceVolume);
                // Null or empty extents skip the change log update, matching the documented null
                // case.
                if (driverChangeLogFileLogicalExtents != null && driverChangeLogFileLogicalExtents.Any())
                {
                    UpdateDriverChangeLogFile(volumeMetadata, blocksToCopy, driverChangeLogFileLogicalExtents);
                }
                sw.Stop();

                // Rate for logging only. The byte count assumes every set bit is a full
                // MaxBlockSize block.
                var ellapsedSeconds = sw.Elapsed.TotalSeconds;
                var bytesPerSecond = postProcessedBytes / ellapsedSeconds;
                _logger.Info("Post-processed {0} in {1} ({2}/second)", ByteCount.Format(postProcessedBytes), sw.Elapsed,
                    ByteCount.Format((ulong)bytesPerSecond));

                // Closes the handle again after post-processing. The writer is already completed
                // by SafeWriteCompletion, so no wait is needed here.
                EnsureDisksHandleClosed();
            }
        }

        /// <summary>
        ///     Deletes the disks on the target VM in case the conversion is cancelled or an error occurs
        /// </summary>
        public void DeleteCorruptedDisks()
        {
            // The list is materialized before any deletion so that DiskNames is not enumerated
            // while disks are removed.
            var corruptedDisks =
                _virtualMachine.DiskNames.Where(diskName => !_virtualMachine.VerifyDiskIntegrity(diskName)).ToList();
            if (corruptedDisks.Any())
            {
                _logger.Info("{0} corrupted disk(s) found and about to be deleted.", corruptedDisks.Count);
                foreach (var diskName in corruptedDisks)
                {
                    try
                    {
                        _logger.Debug("Deleting corrupted disk '{0}'", diskName);
                        _virtualMachine.DeleteDisk(diskName);
                    }
                    catch (Exception ex)
                    {
                        _logger.ErrorException(ex, "Exception caught while trying to delete corrupted disk {0}. Suppressed.", diskName);
                    }
                }
            }
        }

        protected IEnumerable<IVirtualDisk> GetVirtualDisksForVolume(IVolumeMetadata volumeMetadata)
        {
            // Lazily evaluated; DisksHandle must still be open when the result is enumerated.
            return volumeMetadata.Disks.Select(disk => DisksHandle.GetDisk(GetDiskNameForDisk(disk)));
        }

        protected override void RunWorker(IDiagnosticContext context)
        {
            BuildVM();
        }

        protected override BuilderSourceVolume CreateSourceVolume(IVolumeMetadata volumeMetadata)
        {
            return new BuilderSourceVolume { Metadata = volumeMetadata };
        }

        protected override BuilderSourceDisk CreateSourceDisk(IDiskMetadata diskMetadata)
        {
            return new BuilderSourceDisk { Metadata = diskMetadata };
        }

        protected static string GetDiskNameForDisk(IDiskMetadata diskMetadata)
        {
            return GetDiskNameForDiskNumber(diskMetadata.Number);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _logger.Debug("Disposing builder");

                if (_virtualDiskSet != null)
                {
                    _virtualDiskSet.Dispose();
                    _virtualDiskSet = null;
                }
                EnsureDisksHandleClosed();
                if (_virtualMachine != null)
                {
                    _virtualMachine.Dispose();
                    _virtualMachine = null;
                }
                if (_bufferAllocator != null)
                {
                    _bufferAllocator.Dispose();
                    _bufferAllocator = null;
                }
                if (_writeCommandCollection != null)
                {
                    _writeCommandCollection.Dispose();
                    _writeCommandCollection = null;
                }
            }
            base.Dispose(disposing);
        }

        private void CreateVirtualDisks()
        {
            _logger.Debug("Creating virtual disks");

            var bootDisks = SourceVolumes.Where(x => x.Metadata.IsBoot).SelectMany(
                x => x.Metadata.Disks.Select(y => y.Number));

            // First create all the virtual disks needed by the target VM. Create the
            // boot disks first to make sure the target VM doesn't start out unbootable
            // if we're cancelled. This wouldn't make any difference for new VMs because
            // they're currently unbootable, but for existing VMs this can be important
            var sourceDisksToCreate = SourceDisks.OrderByDescending(x => bootDisks.Contains(x.Metadata.Number))
                .ThenBy(x => x.Metadata.Number);
            var disksToReorder = new List<string>();
            foreach (var disk in sourceDisksToCreate)
            {
                var diskName = GetDiskNameForDisk(disk.Metadata);
                disksToReorder.Add(diskName);
                // Existing disks are kept unless a recreate is forced. Forced recreation is still
                // skipped when the disk and a boot or system volume on it both carry custom
                // metadata.
                if (_virtualMachine.DiskNames.Contains(diskName) && disk.ForceRecreateDisk)
                {
                    // In case of boot disks certain disk's should be preserved
                    if (DiskCustomMetadataExists(disk.Metadata) && disk.Metadata.GetVolumes().Any(x => (x.IsBoot || x.IsSystem) && VolumeCustomMetadataExists(x)))
                    {
                        _logger.Debug("To make VM {0} bootable, existing disk {1} should not be deleted. It contains boot or system volume.",
                            _virtualMachine.Name, disk.Metadata.Name);
                        continue;
                    }
                    _logger.Debug(
                        "Virtual disk for disk '{0}' already exists, but the disk is being forcibly recreated, so the existing disk will be deleted",
                        disk.Metadata.Name);
                    _virtualMachine.DeleteDisk(diskName);
                }
                // This is checked again rather than using an else branch, because a disk deleted
                // above must now be created.
                if (!_virtualMachine.DiskNames.Contains(diskName))
                {
                    CreateVirtualDisk(disk.Metadata);
                }
            }
            // Reorders every time, including for preserved disks, so boot disks come first in the
            // VM.
            _virtualMachine.ReorderDisks(new DiskOrderingInfo { BootDiskNumbers = bootDisks});
        }

        private ICollection<VirtualDiskExportInfo> PrepareVirtualDiskExportInfos()
        {
            // Prepare dictionary key by disk number with values [totalBytesToExport, virtualDiskCapacity]
            var disksToExport = new Dictionary<uint, ulong[]>();

            // Start by adding disks and the number of total bytes to export from the disk itself (ignoring volumes for now)
            ForEachSourceDisk(disk =>
            {
                ulong totalBytesToExport = ComputeSourceDiskBytesToExport(disk);
                var virtualDiskCapacity = GetVirtualDiskCapacityInSectors(disk.Metadata);
                // Disk numbers must be unique; a duplicate makes Add throw.
                disksToExport.Add(disk.Metadata.Number, new ulong[] { totalBytesToExport,
                    virtualDiskCapacity * disk.Metadata.BytesPerSector });
            });

            // Now go over all volumes and add the total number of bytes to export for each volume to the number in its disk
            ForEachSourceVolume(volume =>
            {
                var totalBytesToExport = ComputeSourceVolumeBytesToExport(volume);
                // Volume bytes are charged only to the first disk of a spanned volume. A volume
                // whose disk was not added throws KeyNotFoundException.
                var diskNumber = volume.Metadata.Disks.First().Number;
                // VolumesStatus uses the volume name as key, so adding the same volume twice
                // throws.
                disksToExport[diskNumber][0] += totalBytesToExport;
                VolumesStatus.Add(volume.Metadata.Name, new VolumeExportStatus { BytesToProcess = totalBytesToExport });
            });

            // Add the disks' data to a collection
            return disksToExport.Select(pair =>
                new VirtualDiskExportInfo(pair.Key, pair.Value[0], pair.Value[1])).ToList();
        }

        private static ulong ComputeSourceDiskBytesToExport(BuilderSourceDisk disk)
        {
            var sectorsToCopyCount = disk.SectorsToCopy.CountSetBits();
            _logger.Debug("Disk '{0}' has 0x{1:x} sectors to copy ({2})", disk.Metadata.Number, sectorsToCopyCount,
                ByteCount.Format(sectorsToCopyCount * disk.Metadata.BytesPerSector));

            // The sector count is multiplied by the sector size. For example, 0x800 sectors of 512
            // bytes gives 1 MB.
            var totalBytesToExport = sectorsToCopyCount * disk.Metadata.BytesPerSector;
            return totalBytesToExport;
        }

        private static ulong ComputeSourceVolumeBytesToExport(BuilderSourceVolume volume)
        {
            var blocksToCopyCount = volume.BlocksToCopy.CountSetBits();
            _logger.Debug("Volume '{0}' has 0x{1:x} blocks to copy ({2})", volume.Metadata.DisplayName,
                blocksToCopyCount, ByteCount.Format(blocksToCopyCount * MaxBlockSize));

            var totalBytesToExport = blocksToCopyCount * MaxBlockSize;
            return totalBytesToExport;
        }

        private void CreateVirtualDisk(IDiskMetadata disk)
        {
            _logger.Debug("Creating virtual disk for disk '{0}'", disk.Name);

            ulong capacityInSectors = GetVirtualDiskCapacityInSectors(disk);
            var diskName = GetDiskNameForDisk(disk);
            _virtualMachine.AddNewDisk(diskName, capacityInSectors, disk.BytesPerSector, (state, percentDone) =>
            {
                _logger.Debug("Creation of virtual disk '{0}' is {1}% done", diskName, percentDone);
                return true;
            }, busType: disk.BusType);
        }

        private static ulong GetVirtualDiskCapacityInSectors(IDiskMetadata disk)
        {
            // Make sure the capacity is a multiple of the sector size, rounding up if needed.  For example consider
            // a 515-byte sized disk with 512-byte sectors thus 1 sector on disk, we should round up the 515-byte to
            // 1024 bytes, or 2 sectors, so we don't lose the 3 bytes of the disk
            return (disk.Capacity + disk.BytesPerSector - 1) / disk.BytesPerSector;
        }

        private void BuildVM()
        {
            var volumeDisplayNames = @"'" + String.Join(@"','",
                SourceVolumes.Select(x => x.Metadata.DisplayName)) + @"'";
            var diskNames = @"'" + String.Join(@"','",
                SourceDisks.Select(x => x.Metadata.Name)) + @"'";

            using (NDC.Push(@"Building VM '{0}' from volumes {1} and disks {2}", _virtualMachine.Location.Description,
                volumeDisplayNames, diskNames))
            {
                EnsureDisksHandleOpened();

                // Create a blocking collection that will be used by both the virtual disk writer and the volume/disk readers
                _writeCommandCollection = new BlockingCollection<DiskWriteCommand>((int)MaxQueuedWriteOperations);

                var sw = new Stopwatch();
                sw.Start();

                // Start the virtual disk writer
                _virtualDiskWriterTask = SetupVirtualDiskWriterForProcessing();
                try
                {
                    // Copy the disks and volumes to the target now
                    CopyDisks();
                    CopyVolumes();
                }
                finally
                {
                    // Always runs, so the writer is released and awaited even when copying throws
                    // or is cancelled. Its own failures are surfaced from here.
                    SafeWriteCompletion();
                }
                // Log request completion statistics
                sw.Stop();
                // A zero-length elapsed time would give infinity and an undefined cast to ulong.
                // The same applies to the post-processing rate below.
                var bytesPerSecond = _totalBytesProcessed / sw.Elapsed.TotalSeconds;
                _logger.Info("Exported {0} in {1} ({2}/second)", ByteCount.Format(_totalBytesProcessed), sw.Elapsed,
                    ByteCount.Format((ulong)bytesPerSecond));
            }
        }

        private void SafeWriteCompletion()
        {
            try
            {
                // Tell the reader that no more data is coming so we don't hang indefinitely in the case of a cancel
                if (!_writeCommandCollection.IsAddingCompleted)
                {
                    // Without CompleteAdding the writer would block forever waiting for more
                    // commands. The IsAddingCompleted check matters because the writer's cleanup
                    // continuation may already have completed the collection, and a second
                    // CompleteAdding call is harmless only when guarded.
                    _writeCommandCollection.CompleteAdding();
                }
                // Waits with the token, so a cancelled wait throws OperationCanceledException
                // directly instead of an AggregateException. A faulted writer surfaces as an
                // AggregateException, which the catch below sorts.
                _virtualDiskWriterTask.Wait(CancellationToken);
            }
            catch (AggregateException ae)
            {
                // A VDDK operation failure can leave target disks half written. Any disk that
                // fails its integrity check is deleted before the exception propagates.
                if (ae.Flatten().InnerExceptions.Any(e => e is VddkApiOperationFailedException))
                {
                    DeleteCorruptedDisks();
                }
                if (ae.Flatten().InnerExceptions.Any(e => e is OperationCanceledException))
                {
                    // When cancellation and real errors arrive together, the real errors are only
                    // logged. The caller then sees a cancellation, not a fault.
                    if (ae.Flatten().InnerExceptions.Any(e => !(e is OperationCanceledException)))
                    {
                        _logger.ErrorException(ae, "Exceptions suppressed due to task cancellation.");
                    }

                    // Throws only if the token really is cancelled. An OperationCanceledException
                    // raised without a cancelled token falls through and is rethrown with the
                    // original AggregateException.
                    CancellationToken.ThrowIfCancellationRequested();
                }

                throw;
            }
        }

        /// <summary>
        /// The default excludes disks already marked faulted, so their writes are not attempted
        /// during the main export.
        /// </summary>
        private Task SetupVirtualDiskWriterForProcessing(bool includeFaulted = false)
        {
            var virtualDisksByNumber = new Dictionary<uint, IVirtualDisk>();
            ForEachSourceDisk(sd =>
            {
                var virtualDisk = DisksHandle.GetDisk(GetDiskNameForDisk(sd.Metadata));
                virtualDisksByNumber.Add(sd.Metadata.Number, virtualDisk);
            }, includeFaulted);
            return StartVirtualDiskWriterTask(virtualDisksByNumber, VirtualDiskTarget.Data);
        }

        private Task SetupVirtualDiskWriterForPostProcessing()
        {
            // Set before the writer starts, so progress callbacks report this phase for the volume
            // being post-processed.
            _exportPhase = ExportPhase.PostProcessing;

            var virtualDisksByNumber = new Dictionary<uint, IVirtualDisk>();
            ForEachSourceDisk(sd =>
            {
                var virtualDisk = DisksHandle.GetDisk(GetDiskNameForDisk(sd.Metadata));
                virtualDisksByNumber.Add(sd.Metadata.Number, virtualDisk);
            }, includeFaulted: true);
            return StartVirtualDiskWriterTask(virtualDisksByNumber, VirtualDiskTarget.Metadata);
        }

        private Task StartVirtualDiskWriterTask(Dictionary<uint, IVirtualDisk> virtualDisksByNumber, VirtualDiskTarget target)
        {
            var writerTask = _virtualDiskWriter.StartWriting(virtualDisksByNumber,
                target, CancellationToken, _writeCommandCollection,
                WritingProgressCallback, _virtualMachine.SupportsHotDiskReplace ? () => _virtualMachine.HotDisksReplace() : (Func<IDictionary<uint, IVirtualDisk>>)null,
                WritingFailureCallback);

            writerTask.ContinueWith(antecedent => _logger.Debug("Virtual disk writer finished writing to target virtual disk"),
                                    TaskContinuationOptions.NotOnFaulted | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously);

            // Log exceptions
            writerTask.ContinueWith(antecedent => _logger.ErrorException(antecedent.Exception, "Virtual disk writer failed"),
                                    TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously);

            // Log cancellations
            writerTask.ContinueWith(antecedent => _logger.Debug("Virtual disk writer aborted"),
                                    TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnFaulted | TaskContinuationOptions.ExecuteSynchronously);

            // Clean up and free any resources held by queued disk commands
            writerTask.ContinueWith(antecedent =>
            {
                // Reads the field once into a local because Dispose can set it to null while this
                // continuation runs.
                var collection = _writeCommandCollection;
                if (collection != null)
                {
                    if (!collection.IsAddingCompleted)
                    {
                        collection.CompleteAdding();
                    }

                    // After CompleteAdding, GetConsumingEnumerable drains whatever the readers
                    // queued but the writer never took, and then ends instead of blocking.
                    // Disposing each buffer returns it to the allocator, so a failed or cancelled
                    // writer leaks no buffers.
                    foreach (var pendingCommand in collection.GetConsumingEnumerable())
                    {
                        if (pendingCommand.Buffer != null)
                        {
                            pendingCommand.Buffer.Dispose();
                        }
                    }
                }
            }, TaskContinuationOptions.ExecuteSynchronously).IgnoreExceptions();

            return writerTask;
        }

        private void WritingProgressCallback(VolumeName fromVolume, ulong bytesWritten)
        {
            // The totals are not synchronized; this relies on the writer invoking the callback
            // from a single thread at a time.
            _totalBytesProcessed += bytesWritten;

            // in the case of estimated export the TotalBytesToProcess is not accurate 
            if (_totalBytesProcessed > _totalBytesToProcess)
            {
                _totalBytesToProcess = _totalBytesProcessed;
            }

            VolumeExportStatus volumeExportStatus;
            if (fromVolume != null && VolumesStatus.TryGetValue(fromVolume, out volumeExportStatus))
            {
                volumeExportStatus.BytesProcessed += bytesWritten;

                // in the case of estimated export the BytesToProcess is not accurate 
                if (volumeExportStatus.BytesProcessed > volumeExportStatus.BytesToProcess)
                {
                    volumeExportStatus.BytesToProcess = volumeExportStatus.BytesProcessed;
                }

                volumeExportStatus.ExportPhase = _exportPhase;
            }
        }

        private void WritingFailureCallback(uint diskNumber, VolumeName volumeName, Exception exception)
        {
            // A null volume name means the failed command came from a disk reader, so the matching
            // disk's task is faulted. Volume failures are only recorded in the status entry.
            if (volumeName == null)
            {
                // This was a disk write
                var disk = SourceDisks.SingleOrDefault(x => x.Metadata.Number == diskNumber);
                if (disk != null)
                {
                    disk.WorkerTaskCompletionSource.TrySetException(exception);
                }
            }
            else
            {
                VolumeExportStatus volumeExportStatus;
                if (VolumesStatus.TryGetValue(volumeName, out volumeExportStatus))
                {
                    volumeExportStatus.FailureReason = exception;
                }
            }
        }

        private void CopyDisks()
        {
            _logger.Debug("Copying metadata sectors to virtual disks");

            ForEachSourceDisk(CopyDisk);
        }

        private void CopyDisk(BuilderSourceDisk sourceDisk)
        {
            var disk = sourceDisk.Metadata;
            _logger.Debug("Copying metadata for disk '{0}'", disk.Name);

            // Copy all the sectors while queueing them to write to the virtual disk writer
            var sectorRangeSize = 8192 / disk.BytesPerSector * MaxBlockRangeSize;
            var task = _diskReader.StartReading(_bufferAllocator, sourceDisk.Disk, disk, sourceDisk.SectorsToCopy,
                sectorRangeSize, CancellationToken, _writeCommandCollection);
            task.ContinueWith(antecedent =>
            {
                // A fresh completion source is created per read and mirrors the reader task's
                // outcome. IgnoreExceptions keeps an unobserved fault on it from escalating at
                // finalization.
                sourceDisk.WorkerTaskCompletionSource = new TaskCompletionSource<object>();
                sourceDisk.WorkerTaskCompletionSource.Task.IgnoreExceptions();
                sourceDisk.WorkerTaskCompletionSource.TrySetFromTask(antecedent);
            }, TaskContinuationOptions.ExecuteSynchronously);
            // Waiting here makes disks copy one after another into the shared queue. Cancellation
            // throws from the wait while the reader may still be running; the queue and its
            // buffers are cleaned up through SafeWriteCompletion.
            task.Wait(CancellationToken);
        }

        private void CopyVolumes()
        {
            // Volumes already faulted or completed are skipped.
            ForEachSourceVolume(CopyVolume);
        }

        private void CopyVolume(BuilderSourceVolume sourceVolume)
        {
            // Copy all the blocks while queueing them to write to the virtual disk writer
            var task = _volumeReader.StartReading(_bufferAllocator, sourceVolume.Volume, sourceVolume.Metadata,
                sourceVolume.BlocksToCopy, MaxBlockRangeSize, CancellationToken, _writeCommandCollection);
            task.ContinueWith(antecedent =>
            {
                sourceVolume.WorkerTaskCompletionSource = new TaskCompletionSource<object>();
                sourceVolume.WorkerTaskCompletionSource.Task.IgnoreExceptions();
                sourceVolume.WorkerTaskCompletionSource.TrySetFromTask(antecedent);
            }, TaskContinuationOptions.ExecuteSynchronously);
            task.Wait(CancellationToken);
        }

        private void EnsureDisksHandleOpened()
        {
            if (DisksHandle == null)
            {
                DisksHandle = _virtualMachine.OpenDisks();
            }
        }

        private void EnsureDisksHandleClosed()
        {
            if (DisksHandle != null)
            {
                // The disks handle must not be disposed while the writer still holds the virtual
                // disks. The writer is told to stop and awaited first, and its failure is logged
                // rather than rethrown so the handle is always released.
                if (_virtualDiskWriterTask != null && _virtualDiskWriterTask.Status == TaskStatus.Running)
                {
                    if (_writeCommandCollection != null && !_writeCommandCollection.IsAddingCompleted)
                    {
                        _writeCommandCollection.CompleteAdding();
                    }
                    try
                    {
                        _logger.Debug("Virtual disk writer hasn't stopped writing yet. Waiting...");
                        // Waits without a token on purpose, so the handle is never disposed under
                        // a running writer, even during cancellation.
                        _virtualDiskWriterTask.Wait();
                    }
                    catch (AggregateException ae)
                    {
                        _logger.DebugException(ae, "Virtual disk writer has stopped writing to target virtual disk");
                    }
                }
                DisksHandle.Dispose();
                DisksHandle = null;
            }
        }

        private static string GetDiskNameForDiskNumber(uint number)
        {
            // The name is used both to create and to look up disks; for example, disk number 3
            // gives "disk3".
            return @"disk" + number.ToString(CultureInfo.InvariantCulture);
        }

        private void WriteChangedBlocksToVolume(BuilderSourceVolume sourceVolume)
        {
            EnsureDisksHandleOpened();

            // Create a blocking collection that will be used by both the virtual disk writer and the volume/disk readers
            _writeCommandCollection = new BlockingCollection<DiskWriteCommand>((int)MaxQueuedWriteOperations);
            // The post-processing writer targets VirtualDiskTarget.Metadata and includes faulted
            // disks, unlike the main export, which writes to Data.
            _virtualDiskWriterTask = SetupVirtualDiskWriterForPostProcessing();
            try
            {
                // Copy the disks and volumes to the target now
                CopyVolume(sourceVolume);
            }
            finally
            {
                SafeWriteCompletion();
            }
        }

        private MbrPartitionTableEntry CorrectPartitionTable(IDiskMetadata disk, int partitionNumber, MbrPartitionTableEntry partitionTableEntry)
        {
            // Only non-empty partitions (with an offset) should be updated
            if (partitionTableEntry.StartSectorOffset != 0)
            {
                // Translate the starting sector and ending sector to CHS values
                var startCHS = _virtualMachine.TranslateSectorOffsetToChsTuple(partitionTableEntry.StartSectorOffset,
                    GetDiskNameForDisk(disk));
                // The end is inclusive. For example, start 2048 with length 1024 ends at sector
                // 3071.
                var endCHS = _virtualMachine.TranslateSectorOffsetToChsTuple(
                    partitionTableEntry.StartSectorOffset + partitionTableEntry.SectorLength - 1,
                    GetDiskNameForDisk(disk));
                _logger.Info(
                    "Start CHS for '{0}' partition at LBA 0x{1:x} is {2}/{3}/{4}", partitionNumber,
                    partitionTableEntry.StartSectorOffset, startCHS.Item1, startCHS.Item2, startCHS.Item3);
                _logger.Info(
                    "End CHS for '{0}' partition at LBA 0x{1:x} with length 0x{2:x} is {3}/{4}/{5}", partitionNumber,
                    partitionTableEntry.StartSectorOffset, partitionTableEntry.SectorLength, endCHS.Item1, endCHS.Item2,
                    endCHS.Item3);

                partitionTableEntry.StartCylinderHeadSector.SetValues(startCHS.Item1, startCHS.Item2, startCHS.Item3);
                partitionTableEntry.EndCylinderHeadSector.SetValues(endCHS.Item1, endCHS.Item2, endCHS.Item3);
            }
            return partitionTableEntry;
        }

        private bool DiskCustomMetadataExists(IDiskMetadata diskMetadata)
        {
            // The name is inverted: the flag is true when no handle was open on entry, so the
            // finally block closes only a handle this call opened and leaves a caller's open
            // handle alone.
            bool handleIsOpen = DisksHandle == null;
            try
            {
                return GetDiskCustomMetadata(diskMetadata) != null;
            }
            catch (Exception ex)
            {
                _logger.TraceException(ex, "Error getting disk custom metadata for disk '{0}'", diskMetadata.Name);
                return false;
            }
            finally
            {
                if (handleIsOpen)
                {
                    EnsureDisksHandleClosed();
                }
            }
        }

        private bool VolumeCustomMetadataExists(IVolumeMetadata volumeMetadata)
        {
            // The name is inverted: the flag is true when no handle was open on entry, so the
            // finally block closes only a handle this call opened and leaves a caller's open
            // handle alone.
            bool handleIsOpen = DisksHandle == null;
            try
            {
                return GetVolumeCustomMetadata(volumeMetadata) != null;
            }
            catch (Exception ex)
            {
                _logger.TraceException(ex, "Error getting volume custom metadata for volume '{0}'", volumeMetadata.DisplayName);
                return false;
            }
            finally
            {
                if (handleIsOpen)
                {
                    EnsureDisksHandleClosed();
                }
            }
        }
    }
}
