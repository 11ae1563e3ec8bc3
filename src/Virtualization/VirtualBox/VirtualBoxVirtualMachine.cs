/*
 * Wraps one VirtualBox virtual machine, identified by the UUID in its location, and manages its
 * attached VHD disks through an IVirtualBoxClient. Disk files use names of the form "disk<N>",
 * optionally followed by "-snapshot", and helpers convert between file paths, names, base paths
 * and disk numbers. Taking or clearing a snapshot detaches every disk, creates or deletes the
 * snapshot file, and then reattaches the disks. The reattach order and the storage controller both
 * come from the source system's metadata (OS family, boot or system volumes, BIOS type) and from
 * free controller ports. At most one disks handle is tracked in _currentDisksHandle; operations
 * that change attachments require it to be closed. File deletions are retried on IOException until
 * a configured timeout runs out.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Replay.Common.Contracts;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Storage;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Implementation.Virtualization.Configuring;
using Replay.Common.Implementation.Virtualization.Vhd;
using Replay.Localization.Base.Contracts;
using Replay.Logging;

namespace Replay.Common.Implementation.Virtualization.VirtualBox
{
    public class VirtualBoxVirtualMachine : IVirtualMachine
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Supplies the VM UUID for every client call, the folder Path, and the Name through a cast
        /// to VirtualMachineLocation; its concrete subtype decides the remote-Windows check in
        /// VerifyConnect and case sensitivity in path comparison.
        /// </summary>
        private readonly VirtualBoxVirtualMachineLocation _location;
        private readonly VirtualMachineParameters _parameters;
        /// <summary>
        /// Metadata of the source system, cast to ICommonSummaryMetadata wherever OS version,
        /// volumes or disks are needed; it drives reattach order and controller choice.
        /// </summary>
        private readonly ICommonMetadata _commonAgentMetadata;
        private readonly IVirtualBoxClient _virtualBoxClient;
        /// <summary>
        /// Read once in the constructor; DoWithRetry takes its RetryFailedOperationTimeout from
        /// here, so later configuration changes are not seen by this instance.
        /// </summary>
        private readonly CommonExportConfiguration _exportConfiguration;
        /// <summary>
        /// The single open handle from OpenDisks, or null when none is open; EnsureDiskHandleOpen
        /// and EnsureDiskHandleNotOpen test this field.
        /// </summary>
        private IVirtualMachineDisksHandle _currentDisksHandle;
        private bool _disposed;

        public VirtualBoxVirtualMachine(VirtualBoxVirtualMachineLocation location, VirtualMachineParameters parameters,
             ICommonMetadata commonAgentMetadata, IVirtualBoxClient virtualBoxClient,
            IExportConfigurationService exportConfigurationService)
        {
            _location = location;
            _parameters = parameters;
            _commonAgentMetadata = commonAgentMetadata;
            _virtualBoxClient = virtualBoxClient;
            _exportConfiguration = exportConfigurationService.ReadConfiguration();
        }

        public string Name
        {
            get { return ((VirtualMachineLocation)_location).Name; }
        }

        public bool HasSnapshotDisk
        {
            get
            {
                // Queries the client on every read; true if any attached file name ends in
                // "-snapshot", e.g. ".../disk0-snapshot.vhd".
                var disks = GetVirtualDisksInternal();
                var hasSnapshots = disks.Any(IsDiskSnapshotAtPath);
                return hasSnapshots;
            }
        }

        public int SnapshotsCount
        {
            get
            {
                // The client's unsigned count is cast to int; ClearSnapshot refuses to run while
                // this is above zero.
                uint count = _virtualBoxClient.GetSnapshotCount(_location.Uuid);
                return (int)count;
            }
        }

        public IEnumerable<string> DiskNames
        {
            get
            {
                var disks = GetVirtualDisksInternal();
                // Names are file names with the extension dropped, e.g. ".../disk1-snapshot.vhd"
                // gives "disk1-snapshot"; the Select is deferred, so paths are converted when the
                // caller enumerates.
                var diskNames = disks.Select(GetDiskNameFromPath);
                return diskNames;
            }
        }

        public IVirtualMachineLocation Location
        {
            get { return _location; }
        }

        public VirtualMachineParameters Parameters
        {
            get { return _parameters; }
        }

        public ushort SectorsPerHead
        {
            get { return 63; }
        }

        public ushort HeadsPerCylinder
        {
            get { return 255; }
        }

        public bool SupportsReconnection
        {
            get { return true; }
        }

        /// <summary>
        /// Disks are not handed out anew after a write failure: the export reconnects instead.
        /// </summary>
        public bool SupportsHotDiskReplace
        {
            get { return false; }
        }

        public ConfigurationSetupStatus ConfigurationSetupStatus
        {
            // A new status object is built on every read, always with ConfigurationProvided set to
            // false.
            get { return new ConfigurationSetupStatus { ConfigurationProvided = false }; }
        }

        public IDictionary<uint, IVirtualDisk> Disks
        {
            get
            {
                var virtualDisks = new Dictionary<uint, IVirtualDisk>();

                // Only a handle created by OpenDisks has this type; when no handle is open the
                // result is an empty dictionary.
                var vmDisksHandle = _currentDisksHandle as VirtualBoxVirtualMachineDisksHandle;
                if (vmDisksHandle != null)
                {
                    foreach (var virtualDiskPath in vmDisksHandle.VirtualDisks)
                    {
                        // Keys are disk numbers parsed from the names, so "disk2-snapshot" maps to
                        // 2; two entries with the same number make Add throw.
                        virtualDisks.Add(GetDiskNumberFromName(virtualDiskPath.Key), virtualDiskPath.Value);
                    }
                }

                return virtualDisks;
            }
        }

        public Tuple<ushort, ushort, ushort> TranslateSectorOffsetToChsTuple(ulong sectorOffset, string diskName)
        {
            // Needs a handle from OpenDisks; the disk is cast to IVhdVirtualDisk, which performs
            // the CHS translation.
            EnsureDiskHandleOpen();

            var disk = _currentDisksHandle.GetDisk(diskName);
            var vhdDisk = (IVhdVirtualDisk)disk;
            var chs = vhdDisk.TranslateSectorOffsetToChsTuple(sectorOffset);
            return chs;
        }

        public IVirtualMachineDisksHandle OpenDisks()
        {
            // Any earlier handle is disposed first, so only the handle returned here is tracked.
            DisposeCurrentDisksHandle();

            var virtualDisks = OpenAllDisks();

            // The callback runs when the handle is disposed; it clears the field only if it still
            // refers to this handle, so disposing an older handle cannot drop a newer one.
            var disksHandle = new VirtualBoxVirtualMachineDisksHandle(virtualDisks, handle =>
            {
                if (_currentDisksHandle == handle)
                {
                    _currentDisksHandle = null;
                }
            });
            _currentDisksHandle = disksHandle;

            return disksHandle;
        }

        public void TakeSnapshot()
        {
            // Any existing snapshot file is folded back first, which also throws if VirtualBox
            // snapshots exist; the handle must be closed before disks are reopened here.
            ClearSnapshot(CancellationToken.None);
            EnsureDiskHandleNotOpen();

            var disksDictionary = OpenAllDisks();
            try
            {
                var controllerMapping = new Dictionary<string, VirtualMachineStorageController>();
                foreach (var virtualDisk in disksDictionary)
                {
                    string diskName = GetDiskNameFromPath(virtualDisk.Value.BaseFileName);

                    // The controller is read while the disk is still attached and stored under the
                    // new snapshot file's path, so the reattach can ask for the same bus.
                    var controller = _virtualBoxClient.GetDiskControllerType(_location.Uuid, diskName);
                    _virtualBoxClient.DetachVirtualDisk(_location.Uuid, diskName);
                    // Creates the snapshot file for this disk; the disk is then attached through
                    // SnapshotFileName in place of the base file.
                    virtualDisk.Value.TakeSnapshot(null, null);
                    controllerMapping.Add(virtualDisk.Value.SnapshotFileName, controller);
                    virtualDisk.Value.Dispose();
                }

                var disks = controllerMapping.Keys.ToList();
                // On Linux the disk holding the boot volume goes first (true sorts before false
                // when descending), then ascending number; with disks 0, 1, 2 and boot on 2 the
                // order is 2, 0, 1. Otherwise the order is simply 0, 1, 2.
                if (((ICommonSummaryMetadata)_commonAgentMetadata).OSVersion.IsLinux())
                {
                    foreach (var disk in disks.OrderByDescending(DiskContainsBootVolume).ThenBy(GetDiskNumberFromPath))
                    {
                        AttachDiskInternal(disk, GetBusTypeForController(controllerMapping[disk]));
                    }
                }
                else
                {
                    foreach (var disk in disks.OrderBy(GetDiskNumberFromPath))
                    {
                        AttachDiskInternal(disk, GetBusTypeForController(controllerMapping[disk]));
                    }
                }

            }
            finally
            {
                // Runs on success and on failure, so every disk opened by OpenAllDisks is disposed
                // even if a detach or attach throws partway through.
                foreach (var disk in disksDictionary)
                {
                    disk.Value.Dispose();
                }
            }
        }

        public void ClearSnapshot(CancellationToken cancellationToken)
        {
            // VirtualBox-level snapshots block this operation and are reported with a localized
            // message.
            if (SnapshotsCount > 0)
            {
                throw new InvalidOperationException(VirtualizationLocalization.ExportCannotBePerformed);
            }

            EnsureDiskHandleNotOpen();

            // Nothing is opened or detached unless at least one attached file is a "-snapshot"
            // file.
            if (HasSnapshotDisk)
            {
                var disksDictionary = OpenAllDisks();
                try
                {
                    var controllerMapping = new Dictionary<string, VirtualMachineStorageController>();
                    foreach (var virtualDisk in disksDictionary)
                    {
                        // Disks without a snapshot stay attached as they are and are only
                        // disposed.
                        if (virtualDisk.Value.HasSnapshot)
                        {
                            // The snapshot file is what is attached, so its name is used to find
                            // the controller and to detach.
                            string diskName = GetDiskNameFromPath(virtualDisk.Value.SnapshotFileName);

                            var controller = _virtualBoxClient.GetDiskControllerType(_location.Uuid, diskName);
                            _virtualBoxClient.DetachVirtualDisk(_location.Uuid, diskName);

                            // The snapshot medium is unregistered separately only when its path
                            // differs from the base path; the base medium is always unregistered
                            // before Delete runs with target Base.
                            if (!AreBaseDiskPathAndDiskPathEqual(virtualDisk.Value.BaseFileName, virtualDisk.Value.SnapshotFileName))
                            {
                                _virtualBoxClient.RemoveMediumFromRegistry(virtualDisk.Value.SnapshotFileName, false);
                            }

                            _virtualBoxClient.RemoveMediumFromRegistry(virtualDisk.Value.BaseFileName, false);
                            virtualDisk.Value.Delete(VirtualDiskTarget.Base);
                            // Keyed by the base file, so the reattach below attaches the base disk
                            // on the same kind of controller.
                            controllerMapping.Add(virtualDisk.Value.BaseFileName, controller);
                        }
                        virtualDisk.Value.Dispose();
                    }

                    var disks = controllerMapping.Keys.ToList();
                    // Same ordering as in TakeSnapshot: boot disk first on Linux, ascending disk
                    // number otherwise.
                    if (((ICommonSummaryMetadata)_commonAgentMetadata).OSVersion.IsLinux())
                    {
                        foreach (var disk in disks.OrderByDescending(DiskContainsBootVolume).ThenBy(GetDiskNumberFromPath))
                        {
                            AttachDiskInternal(disk, GetBusTypeForController(controllerMapping[disk]));
                        }
                    }
                    else
                    {
                        foreach (var disk in disks.OrderBy(GetDiskNumberFromPath))
                        {
                            AttachDiskInternal(disk, GetBusTypeForController(controllerMapping[disk]));
                        }
                    }
                }
                finally
                {
                    foreach (var disk in disksDictionary)
                    {
                        disk.Value.Dispose();
                    }
                }
            }
        }

        public void AddNewDisk(string name, ulong capacityInSectors, ulong bytesPerSector, Func<object, int, bool> progressCallback, Object progressCallbackData, StorageBusType busType = StorageBusType.Unknown)
        {
            EnsureDiskHandleNotOpen();

            // The name may carry "-snapshot"; both that path and its base path are unregistered so
            // that stale media do not remain registered at either path before creation.
            var filePath = GetDiskPathFromName(name);

            var baseDiskPath = GetBaseDiskPathFromDiskPath(filePath);
            if (!AreBaseDiskPathAndDiskPathEqual(baseDiskPath, filePath))
            {
                _virtualBoxClient.RemoveMediumFromRegistry(filePath, false);
            }
            _virtualBoxClient.RemoveMediumFromRegistry(baseDiskPath, false);

            string baseFileName;
            // Size in bytes is sectors times sector size, e.g. 2,097,152 × 512 = 1,073,741,824;
            // the sector size is cast to uint, and the boot flag comes from the source metadata
            // for this disk number.
            using (var disk = _virtualBoxClient.CreateDisk(filePath, capacityInSectors * bytesPerSector, (uint)bytesPerSector, DiskContainsBootSystemVolume(name)))
            {
                baseFileName = disk.BaseFileName;
            }
            // The disk object is disposed before attaching; a busType of Unknown leaves the choice
            // to SelectStorageController's fallback list.
            AttachDiskInternal(baseFileName, busType);
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "That's OK")]
        public bool VerifyDiskIntegrity(string diskName)
        {
            // Any open handle is closed first; the check consists only of opening and disposing
            // the base disk, and any exception turns into false.
            DisposeCurrentDisksHandle();

            var filePath = GetDiskPathFromName(diskName);
            var baseDiskPath = GetBaseDiskPathFromDiskPath(filePath);

            try
            {
                using (_virtualBoxClient.OpenDisk(baseDiskPath))
                {
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        public void DeleteDisk(string name, CancellationToken cancellationToken)
        {
            // The whole sequence is retried on IOException; each attempt rechecks the handle and
            // skips files already gone, so a retry after partial progress carries on.
            DoWithRetry(() =>
            {
                EnsureDiskHandleNotOpen();

                var diskPath = GetDiskPathFromName(name);
                var baseDiskPath = GetBaseDiskPathFromDiskPath(diskPath);
                // Detaching uses the file name without extension, the same form
                // GetDiskNameFromPath yields elsewhere.
                _virtualBoxClient.DetachVirtualDisk(_location.Uuid, GetDiskNameFromPath(diskPath));

                if (!AreBaseDiskPathAndDiskPathEqual(baseDiskPath, diskPath))
                {
                    _virtualBoxClient.RemoveMediumFromRegistry(diskPath, true);
                }

                _virtualBoxClient.RemoveMediumFromRegistry(baseDiskPath, true);
                if (_virtualBoxClient.FileExists(baseDiskPath))
                {
                    _virtualBoxClient.DeleteFile(baseDiskPath);
                }
                if (_virtualBoxClient.FileExists(diskPath))
                {
                    _virtualBoxClient.DeleteFile(diskPath);
                }
            }, cancellationToken, string.Format(CultureInfo.InvariantCulture, "remove virtual disk {0}", name));
        }

        public void ReorderDisks(DiskOrderingInfo orderingInfo)
        {
        }

        public IDictionary<uint, IVirtualDisk> HotDisksReplace()
        {
            // Matches SupportsHotDiskReplace returning false.
            throw new NotSupportedException();
        }

        public void Remove()
        {
            // Each attached disk's files and its custom metadata file are deleted before the VM
            // itself is deleted through the client.
            foreach (var diskPath in GetVirtualDisksInternal())
            {
                string diskName = GetDiskNameFromPath(diskPath);
                DeleteDisk(diskName, CancellationToken.None);
                DeleteDiskCustomMetadata(diskName);
            }

            _virtualBoxClient.DeleteVirtualMachine(_location.Uuid);
        }

        public void VerifyVirtualDisksExportInfo(IEnumerable<IVirtualDiskExportInfo> disksToExport)
        {
        }

        public void VerifyConnect()
        {
            // Only remote Windows locations are checked: CreateDirectory does nothing if the
            // folder exists, and a folder that is still missing afterwards is reported with its
            // path.
            if (_location is VirtualBoxRemoteWindowsVirtualMachineLocation)
            {
                Directory.CreateDirectory(_location.Path);
                if (!Directory.Exists(_location.Path))
                {
                    throw new OperationFailedException(
                        SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.RemoteLocationIsNotAvailable,
                            _location.Path));
                }
            }
        }

        public void Dispose()
        {
            Dispose(true);

            GC.SuppressFinalize(this);
        }

        public bool CanIncreasePerformance()
        {
            return false;
        }

        public void IncreasePerformance(Action action)
        {
            // Runs the action directly, consistent with CanIncreasePerformance returning false.
            action();
        }

        protected virtual void Dispose(bool disposing)
        {
            // Only the explicit Dispose path does work; _disposed makes later calls do nothing,
            // and both the client and any open handle are disposed.
            if (disposing)
            {
                if (!_disposed)
                {
                    _virtualBoxClient.Dispose();
                    DisposeCurrentDisksHandle();

                    _disposed = true;
                }
            }
        }

        private IEnumerable<string> GetVirtualDisksInternal()
        {
            // Every listing of attached disks in this class comes from this client query.
            var paths = _virtualBoxClient.GetAttachedDisks(_location.Uuid);
            return paths;
        }

        private void DeleteDiskCustomMetadata(string diskName)
        {
            DoWithRetry(() =>
            {
                // The metadata file is named from the base disk name, so "disk1" and
                // "disk1-snapshot" share "disk1-custommetadata.xml".
                var customMetadataPath = GetCustomMetadataPathFromName(diskName);
                if (_virtualBoxClient.FileExists(customMetadataPath))
                {
                    _virtualBoxClient.DeleteFile(customMetadataPath);
                }
            }, CancellationToken.None, string.Format(CultureInfo.InvariantCulture,
                "remove virtual disk custom metadata {0}", diskName));
        }

        public static string GetDiskNameFromPath(string path)
        {
            // ChangeExtension with an empty extension leaves a trailing period, which TrimEnd
            // removes: "C:\VMs\a\disk1.vhd" becomes "disk1." and then "disk1".
            var diskName = Path.GetFileName(path);
            diskName = Path.ChangeExtension(diskName, string.Empty);
            diskName = diskName.TrimEnd('.');

            return diskName;
        }

        private string GetBaseDiskPathFromDiskPath(string diskPath)
        {
            var diskName = GetDiskNameFromPath(diskPath);
            // The search ignores case and matches anywhere in the name: "disk1-snapshot" yields
            // "disk1", and its path is rebuilt in the VM folder as ".../disk1.vhd"; a name without
            // the suffix returns the input path unchanged.
            var snapshotPrefixIndex = diskName.IndexOf("-snapshot", StringComparison.OrdinalIgnoreCase);

            string baseDiskPath = string.Empty;
            if (snapshotPrefixIndex != -1)
            {
                baseDiskPath = GetDiskPathFromName(diskName.Substring(0, snapshotPrefixIndex));
            }
            else
            {
                baseDiskPath = diskPath;
            }

            return baseDiskPath;
        }

        private string GetDiskPathFromName(string name)
        {
            // The name and ".vhd" are appended directly to the folder path returned by the client,
            // with no separator added here.
            var path = _virtualBoxClient.GetFullVirtualMachinePath(((VirtualMachineLocation)_location).Name, _location.Path) + name + ".vhd";
            return path;
        }

        private string GetCustomMetadataPathFromName(string name)
        {
            var baseDiskName = GetBaseDiskNameFromName(name);
            var path = _virtualBoxClient.GetFullVirtualMachinePath(((VirtualMachineLocation)_location).Name, _location.Path) + baseDiskName +
                       "-custommetadata.xml";
            return path;
        }

        private static string GetBaseDiskNameFromName(string diskName)
        {
            // Anything from "-snapshot" onward is dropped, ignoring case; names without it are
            // returned as they are.
            int snapshotPrefixIndex = diskName.IndexOf("-snapshot", StringComparison.OrdinalIgnoreCase);
            return snapshotPrefixIndex == -1
                ? diskName
                : diskName.Substring(0, snapshotPrefixIndex);
        }

        private static uint GetDiskNumberFromName(string name)
        {
            // Match searches the whole string, so full paths passed from the ordering code also
            // work; the first "disk" followed by digits supplies the number, e.g.
            // "disk12-snapshot" gives 12, and a string without such a match throws.
            var regex = new Regex(@"disk(\d+)(-snapshot)?", RegexOptions.Compiled);
            var diskNumberMatch = regex.Match(name);
            if (diskNumberMatch.Success)
            {
                var diskNumber = uint.Parse(diskNumberMatch.Groups[1].Value, CultureInfo.InvariantCulture);
                return diskNumber;
            }
            else
            {
                throw new InvalidOperationException(
                    SafeFormatter.Format(VirtualizationLocalization.Culture,
                        VirtualizationLocalization.DiskNameHasInvalidNameFormat, name));
            }
        }

        private static uint GetDiskNumberFromPath(string path)
        {
            return GetDiskNumberFromName(GetDiskNameFromPath(path));
        }

        private static bool IsDiskSnapshotAtPath(string path)
        {
            var diskName = GetDiskNameFromPath(path);
            // Unlike the base-name helpers, which find "-snapshot" anywhere, this requires the
            // name to end with it.
            var isSnapshot = diskName.EndsWith("-snapshot", StringComparison.OrdinalIgnoreCase);
            return isSnapshot;
        }

        private void EnsureDiskHandleOpen()
        {
            if (_currentDisksHandle == null)
            {
                throw new InvalidOperationException(VirtualizationLocalization.TheDisksHaveNotBeenOpen);
            }
        }

        private void EnsureDiskHandleNotOpen()
        {
            if (_currentDisksHandle != null)
            {
                throw new InvalidOperationException(VirtualizationLocalization.TheDisksAreAlreadyOpen);
            }
        }

        private void DisposeCurrentDisksHandle()
        {
            if (_currentDisksHandle != null)
            {
                _currentDisksHandle.Dispose();
                _currentDisksHandle = null;
            }
        }

        private IDictionary<string, IVirtualDisk> OpenAllDisks()
        {
            // Snapshot attachments resolve to their base path, so each entry is the base disk
            // keyed by its base name; the disk object exposes both BaseFileName and
            // SnapshotFileName.
            var paths = GetVirtualDisksInternal();
            var volumes = new Dictionary<string, IVirtualDisk>();
            try
            {
                foreach (var path in paths)
                {
                    var baseDiskPath = GetBaseDiskPathFromDiskPath(path);
                    var volume = _virtualBoxClient.OpenDisk(baseDiskPath);

                    var deviceName = GetDiskNameFromPath(volume.BaseFileName);
                    volumes.Add(deviceName, volume);
                }
                return volumes;
            }
            catch
            {
                // If opening any disk fails, those already opened are disposed before the
                // exception is rethrown, so the caller gets either all disks or none.
                foreach (var volume in volumes)
                {
                    volume.Value.Dispose();
                }

                throw;
            }
        }

        private bool DiskContainsBootVolume(string diskName)
        {
            var diskNumber = GetDiskNumberFromName(diskName);

            // Only the first volume flagged as boot is considered; false if there is none or this
            // disk is not among its disks.
            var bootVolume =
                ((ICommonSummaryMetadata)_commonAgentMetadata).Volumes.FirstOrDefault(
                    vol => vol.IsBoot);
            if (bootVolume != null && bootVolume.DiskNumbers.Contains(diskNumber))
            {
                if (((ICommonSummaryMetadata)_commonAgentMetadata).OSVersion.IsLinux())
                {
                    // On Linux a boot volume spanning several disks picks one: the first listed
                    // disk, in DiskNumbers order, whose metadata shows MBR, GPT or Partitioned
                    // wins. With DiskNumbers [3, 1], disk 3 of another style and disk 1 GPT, only
                    // disk 1 returns true.
                    foreach (var num in bootVolume.DiskNumbers)
                    {
                        var disk =
                            ((ICommonSummaryMetadata)_commonAgentMetadata).Disks.FirstOrDefault(
                                d => d.DiskNumber == num);
                        if (disk == null)
                        {
                            continue;
                        }

                        if (disk.PartitionStyle == PartitionStyle.MasterBootRecord || disk.PartitionStyle == PartitionStyle.GuidPartitionTable|| disk.PartitionStyle == PartitionStyle.Partitioned)
                        {
                            return diskNumber == num;
                        }
                    }
                }

                // Reached on non-Linux systems, or when no spanned disk qualifies, in which case
                // every disk of the boot volume counts.
                return true;
            }

            return false;
        }

        private bool DiskContainsBootSystemVolume(string diskName)
        {
            uint diskNumber = GetDiskNumberFromName(diskName);
            // Boot volumes are checked when any exist; only when there are none does a system
            // volume on this disk number count.
            if (((ICommonSummaryMetadata)_commonAgentMetadata).Volumes.Any(vol => vol.IsBoot))
            {
                return ((ICommonSummaryMetadata)_commonAgentMetadata).Volumes.Any(
                    vol => vol.IsBoot && vol.DiskNumbers.Any(number => number == diskNumber));
            }
            else
            {
                return ((ICommonSummaryMetadata)_commonAgentMetadata).Volumes.Any(
                    vol => vol.IsSystem && vol.DiskNumbers.Any(number => number == diskNumber));
            }
        }

        private void AttachDiskInternal(string diskPath, StorageBusType busType)
        {
            var controller = SelectStorageController(diskPath, busType);
            // The OS version and the constant true flag are passed to the client along with the
            // controller selected for this disk.
            _virtualBoxClient.AttachVirtualDisk(_location.Uuid, diskPath, controller, ((ICommonSummaryMetadata)_commonAgentMetadata).OSVersion, true);
        }

        private VirtualMachineStorageController SelectStorageController(string diskPath, StorageBusType busType)
        {
            VirtualMachineStorageController controller = VirtualMachineStorageController.Unknown;
            // Linux boot or system disks: on BIOS, openSUSE-based systems get LSI and others IDE;
            // otherwise, CentOS-based systems follow the bus type and others get LSI. Other Linux
            // disks follow the bus type.
            if (((ICommonSummaryMetadata)_commonAgentMetadata).OSVersion.IsLinux())
            {
                if (DiskContainsBootSystemVolume(GetDiskNameFromPath(diskPath)))
                {
                    if (_commonAgentMetadata.BiosType == BiosType.Bios)
                    {
                        controller = ((ICommonSummaryMetadata)_commonAgentMetadata).OSVersion.IsOpensuseBased()
                            ? VirtualMachineStorageController.Lsi
                            : VirtualMachineStorageController.Ide;
                    }
                    else
                    {
                        controller = ((ICommonSummaryMetadata)_commonAgentMetadata).OSVersion.IsCentosBased()
                            ? GetControllerForBusType(busType)
                            : VirtualMachineStorageController.Lsi;
                    }
                }
                else
                {
                    controller = GetControllerForBusType(busType);
                }
            }
            else
            {
                controller = GetControllerForBusType(busType);
            }

            // An unmapped bus type or a full controller falls back to the first of SATA, IDE, LSI,
            // LSI SAS and NVMe with a free port.
            if (controller == VirtualMachineStorageController.Unknown || !HasFreePort(controller))
            {
                controller = GetAvailableControllerFrom(new[]
                {
                    VirtualMachineStorageController.Sata,
                    VirtualMachineStorageController.Ide,
                    VirtualMachineStorageController.Lsi,
                    VirtualMachineStorageController.LsiSas,
                    VirtualMachineStorageController.Nvme
                });
            }

            // For non-Linux systems these rules replace the choice above: XP-family systems get
            // SATA or LSI SAS, and boot or system disks get IDE without a free-port check.
            if (!((ICommonSummaryMetadata)_commonAgentMetadata).OSVersion.IsLinux())
            {
                if (((ICommonSummaryMetadata)_commonAgentMetadata).OSVersion.IsWindowsXPFamily())
                {
                    return GetAvailableControllerFrom(new[]
                    {
                        VirtualMachineStorageController.Sata,
                        VirtualMachineStorageController.LsiSas
                    });
                }

                if (DiskContainsBootSystemVolume(GetDiskNameFromPath(diskPath)))
                {
                    // Boot disk should be on an IDE controller
                    return VirtualMachineStorageController.Ide;
                }

                // These Windows versions prefer LSI, then IDE, then LSI SAS; other Windows
                // versions keep the controller chosen above.
                if (((ICommonSummaryMetadata)_commonAgentMetadata).OSVersion == OperatingSystemFamily.Windows2012 ||
                    ((ICommonSummaryMetadata)_commonAgentMetadata).OSVersion == OperatingSystemFamily.Windows2012R2 ||
                    ((ICommonSummaryMetadata)_commonAgentMetadata).OSVersion == OperatingSystemFamily.Windows10 ||
                    ((ICommonSummaryMetadata)_commonAgentMetadata).OSVersion == OperatingSystemFamily.WindowsHCI)
                {
                    return GetAvailableControllerFrom(new[]
                    {
                        VirtualMachineStorageController.Lsi,
                        VirtualMachineStorageController.Ide,
                        VirtualMachineStorageController.LsiSas
                    });
                }
            }
            return controller;
        }

        private static VirtualMachineStorageController GetControllerForBusType(StorageBusType busType)
        {
            switch (busType)
            {
                case StorageBusType.Ide:
                    return VirtualMachineStorageController.Ide;
                case StorageBusType.Scsi:
                    return VirtualMachineStorageController.Lsi;
                case StorageBusType.Sata:
                    return VirtualMachineStorageController.Sata;
                case StorageBusType.SAS:
                // SAS and Fibre Channel both map to LSI SAS, and GetBusTypeForController maps it
                // back to SAS, so an Fc disk is reattached as SAS.
                case StorageBusType.Fc:
                    return VirtualMachineStorageController.LsiSas;
                case StorageBusType.NVMe:
                    return VirtualMachineStorageController.Nvme;
                default:
                    return VirtualMachineStorageController.Unknown;
            }
        }

        private static StorageBusType GetBusTypeForController(VirtualMachineStorageController controller)
        {
            switch (controller)
            {
                case VirtualMachineStorageController.Ide:
                    return StorageBusType.Ide;
                case VirtualMachineStorageController.Lsi:
                    return StorageBusType.Scsi;
                case VirtualMachineStorageController.Sata:
                    return StorageBusType.Sata;
                case VirtualMachineStorageController.LsiSas:
                    return StorageBusType.SAS;
                case VirtualMachineStorageController.Nvme:
                    return StorageBusType.NVMe;
                default:
                    return StorageBusType.Unknown;
            }
        }

        private VirtualMachineStorageController GetAvailableControllerFrom(VirtualMachineStorageController[] controllers)
        {
            // Controllers are tried in array order; if none has a free port, the exception lists
            // them all together with the VM name.
            foreach (var controller in controllers)
            {
                if (HasFreePort(controller))
                {
                    return controller;
                }
            }

            var message = SafeFormatter.Format(VirtualizationLocalization.Culture,
                VirtualizationLocalization.DisksLimitHasBeenReachedOnControllerVirtualMachine, string.Join(", ", controllers), Name);
            throw new InvalidOperationException(message);
        }

        private bool HasFreePort(VirtualMachineStorageController controller)
        {
            var controllerInfo = _virtualBoxClient.GetControllerInfo(_location.Uuid, controller);
            // Missing or empty controller info counts as free.
            if (string.IsNullOrEmpty(controllerInfo))
            {
                return true;
            }

            int freePortsCount = 0;
            var scsiHotSwapName = string.Format(CultureInfo.InvariantCulture, "{0}-{1}",
                VirtualBoxClientBase.DefaultControllerName(VirtualMachineStorageController.Sata), (int)StorageRole.HotSwap);
            // The info is read line by line, and each line containing ="none" counts as one free
            // port; for SATA, lines naming the default SATA controller with the hot-swap role
            // suffix are skipped. Two lines with one showing ="none" give a count of 1, hence
            // true.
            string[] splittedControllerInfo = controllerInfo.Split('\n');
            foreach (var portInfoPair in splittedControllerInfo)
            {
                if ((controller == VirtualMachineStorageController.Sata) && portInfoPair.Contains(scsiHotSwapName))
                { 
                    continue;
                }

                if (portInfoPair.Contains("=\"none\""))
                {
                    freePortsCount++;
                }
            }
            return freePortsCount > 0;
        }

        private bool AreBaseDiskPathAndDiskPathEqual(string baseDiskPath, string diskPath)
        {
            bool baseDiskPathEmpty = string.IsNullOrEmpty(baseDiskPath);
            bool diskPathEmpty = string.IsNullOrEmpty(diskPath);
            // Both empty counts as equal and exactly one empty as different, so null paths never
            // reach the normalization.
            if (baseDiskPathEmpty && diskPathEmpty)
            {
                // both are empty
                return true;
            }
            else if (baseDiskPathEmpty || diskPathEmpty)
            {
                // one of them is empty
                return false;
            }
            else
            {
                var normalizedBaseDiskPath = baseDiskPath.Replace('\\', '/');
                var normalizedDiskPath = diskPath.Replace('\\', '/');

                // Separators are unified to '/', and case is ignored except for remote Linux
                // locations: "C:\VM\disk0.vhd" equals "c:/vm/disk0.vhd" elsewhere but not on
                // Linux.
                var isLinux = _location is VirtualBoxRemoteLinuxVirtualMachineLocation;
                if (!isLinux)
                {
                    normalizedBaseDiskPath = normalizedBaseDiskPath.ToUpperInvariant();
                    normalizedDiskPath = normalizedDiskPath.ToUpperInvariant();
                }

                return string.CompareOrdinal(normalizedBaseDiskPath, normalizedDiskPath) == 0;
            }
        }

        private void DoWithRetry(Action action, CancellationToken cancellationToken, string actionDescription)
        {
            // The timeout is measured from the first attempt; only IOException is retried, and any
            // other exception propagates at once.
            TimeSpan timeout = _exportConfiguration.RetryFailedOperationTimeout;
            var sw = Stopwatch.StartNew();

            while (true)
            {
                try
                {
                    action();
                    break;
                }
                catch (IOException ex)
                {
                    _logger.DebugException(ex, "Failed to {0}. Retrying in 2 seconds. {1}/{2} seconds elapsed.",
                       actionDescription, (int)sw.Elapsed.TotalSeconds, (int)timeout.TotalSeconds);
                    // Small delay to avoid tight loop
                    cancellationToken.WaitHandle.WaitOne(2000);
                    // Waiting on the token's handle ends early on cancellation, which then throws
                    // OperationCanceledException; otherwise the original IOException is rethrown
                    // once the elapsed time reaches the timeout, e.g. after about 10 seconds for a
                    // 10-second timeout.
                    cancellationToken.ThrowIfCancellationRequested();

                    if (sw.Elapsed >= timeout)
                    {
                        throw;
                    }
                }
            }
        }
    }
}
