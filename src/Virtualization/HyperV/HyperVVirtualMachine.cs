/*
 * Adapts a Hyper-V virtual machine reached through WMI to IVirtualMachine, creating, attaching,
 * snapshotting and deleting its VHD disks. The machine counts as remote when the supplied WMI
 * object also implements IRemoteHyperVWmiVirtualMachine; otherwise disk files go through the VHD
 * factory and File, and remote ones go through the remote WMI object. At most one disks handle is
 * tracked in _currentDisksHandle: OpenDisks replaces it, TranslateSectorOffsetToChsTuple needs it,
 * and the methods that change attached disks refuse to run while it is set. Disk-level snapshots
 * are files whose name ends in "-snapshot"; TakeSnapshot swaps attached base disks for them and
 * ClearSnapshot swaps back. Most public members route through ExecuteAction or ExecuteFunction,
 * which log and rethrow failures as HyperVException.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Implementation.Virtualization.HyperV.HyperVAgent;
using Replay.Common.Implementation.Virtualization.Vhd;
using Replay.Localization.Base.Contracts;
using Replay.Logging;

namespace Replay.Common.Implementation.Virtualization.HyperV
{
    public class HyperVVirtualMachine : IVirtualMachine
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// True when the WMI object is not remote; every local/remote branch keys on it, and
        /// _remoteHyperVWmiVirtualMachine is null exactly when it is true.
        /// </summary>
        private readonly bool _isLocal;
        private readonly HyperVVirtualMachineLocation _hyperVVirtualMachineLocation;
        private readonly VirtualMachineParameters _virtualMachineParameters;
        private readonly IVhdVirtualDiskFactory _vhdVirtualDiskFactory;
        /// <summary>
        /// Guest metadata: its volumes decide which disks hold boot or system volumes, and its OS
        /// version and architecture can force IDE controllers in AttachDiskInternal.
        /// </summary>
        private readonly ICommonMetadata _commonAgentMetadata;
        private IHyperVWmiVirtualMachine _hyperVWmiVirtualMachine;
        private IRemoteHyperVWmiVirtualMachine _remoteHyperVWmiVirtualMachine;
        /// <summary>
        /// Handle returned by the latest OpenDisks, or null; DisposeCurrentDisksHandle or the
        /// handle's callback clears it.
        /// </summary>
        private IVirtualMachineDisksHandle _currentDisksHandle;

        private bool _disposed;

        public HyperVVirtualMachine(
            HyperVVirtualMachineLocation hyperVVirtualMachineLocation, VirtualMachineParameters virtualMachineParameters,
            IVhdVirtualDiskFactory vhdVirtualDiskFactory, IHyperVWmiVirtualMachine hyperVWmiVirtualMachine, ICommonMetadata commonAgentMetadata)
        {
            _hyperVVirtualMachineLocation = hyperVVirtualMachineLocation;
            _virtualMachineParameters = virtualMachineParameters;
            _vhdVirtualDiskFactory = vhdVirtualDiskFactory;
            _hyperVWmiVirtualMachine = hyperVWmiVirtualMachine;
            _remoteHyperVWmiVirtualMachine = hyperVWmiVirtualMachine as IRemoteHyperVWmiVirtualMachine;
            _commonAgentMetadata = commonAgentMetadata;
            _isLocal = _remoteHyperVWmiVirtualMachine == null;
        }

        public string Name
        {
            get
            {
                return ExecuteFunction(() => _hyperVVirtualMachineLocation.Name);
            }
        }

        /// <summary>
        /// True when any attached disk file name ends in "-snapshot", ignoring case; this is the
        /// disk-file scheme, separate from the machine's SnapshotsCount.
        /// </summary>
        public bool HasSnapshotDisk
        {
            get
            {
                return ExecuteFunction(() =>
                {
                    var virtualDisks = GetVirtualDisksInternal();
                    var hasSnapshotDisk = virtualDisks.Any(IsDiskSnapshotAtPath);
                    return hasSnapshotDisk;
                });
            }
        }

        /// <summary>
        /// Count of snapshots reported by the WMI machine; ClearSnapshot, and so TakeSnapshot,
        /// refuse to run when it is above zero.
        /// </summary>
        public int SnapshotsCount
        {
            get
            {
                return ExecuteFunction(() =>
                {
                    var snapshotsCount = _hyperVWmiVirtualMachine.GetSnapshotsCount();
                    return snapshotsCount;
                });
            }
        }

        public IEnumerable<string> DiskNames
        {
            get
            {
                // The Select is deferred, so names are computed when the caller enumerates, after
                // ExecuteFunction has returned; a path like D:\VMs\disk0-snapshot.vhdx yields
                // disk0-snapshot.
                return ExecuteFunction(() =>
                {
                    var virtualDiskNames = GetVirtualDisksInternal()
                        .Select(GetDiskNameFromPath);
                    return virtualDiskNames;
                });
            }
        }

        public IVirtualMachineLocation Location
        {
            get
            {
                return ExecuteFunction(() => _hyperVVirtualMachineLocation);
            }
        }

        public VirtualMachineParameters Parameters
        {
            get
            {
                return ExecuteFunction(() => _virtualMachineParameters);
            }
        }

        public ushort SectorsPerHead
        {
            get
            {
                return ExecuteFunction(() =>
                { // Hyper-V doesn't have SPT and HPC (only SPT can be specified)
                    const ushort spt = 63;
                    return spt;
                });
            }
        }

        public ushort HeadsPerCylinder
        {
            get
            {
                return ExecuteFunction(() =>
                {// Hyper-V doesn't have SPT and HPC (only SPT can be specified)
                    const ushort hpc = 255;
                    return hpc;
                });
            }
        }

        /// <summary>
        /// The disks are not handed out anew after a write failure.
        /// </summary>
        public bool SupportsHotDiskReplace
        {
            get
            {
                return false;
            }
        }

        public bool SupportsReconnection
        {
            get
            {
                return true;
            }
        }

        public IHyperVWmiVirtualMachine WmiVirtualMachine
        {
            get 
            {
                return ExecuteFunction(() => _hyperVWmiVirtualMachine);
            }
        }

        /// <summary>
        /// Reads the WMI object directly without ExecuteFunction, so its exceptions are not
        /// converted to HyperVException.
        /// </summary>
        public ConfigurationSetupStatus ConfigurationSetupStatus
        {
            get
            {
                return _hyperVWmiVirtualMachine.ConfigurationSetupStatus;
            }
        }

        /// <summary>
        /// Needs a handle from OpenDisks; the named disk is looked up in it and must be a VHD disk,
        /// and a failed cast is reported as HyperVException like any other error.
        /// </summary>
        public Tuple<ushort, ushort, ushort> TranslateSectorOffsetToChsTuple(UInt64 sectorOffset, string diskName)
        {
            return ExecuteFunction(() =>
            {
                EnsureDiskHandleOpen();

                var disk = _currentDisksHandle.GetDisk(diskName);
                var vhdDisk = (IVhdVirtualDisk)disk;
                var chs = vhdDisk.TranslateSectorOffsetToChsTuple(sectorOffset);
                return chs;
            });
        }

        public IVirtualMachineDisksHandle OpenDisks()
        {
            return ExecuteFunction(() =>
            {
                // Any previous handle is disposed first, so a caller still holding it loses its
                // disks and only one handle is live.
                DisposeCurrentDisksHandle();

                var openedDisks = OpenAllDisks();
                // The callback clears the field only when it still refers to this handle, so a
                // callback from an older handle never wipes out a newer one.
                var disksHandle = new HyperVVirtualMachineDisksHandle(openedDisks, handle =>
                {
                    if (_currentDisksHandle == handle)
                    {
                        _currentDisksHandle = null;
                    }
                });

                _currentDisksHandle = disksHandle;
                return disksHandle;
            });
        }

        public void TakeSnapshot()
        {
            ExecuteAction(() =>
            {
                // Starts from a clean state: ClearSnapshot rejects machines with WMI snapshots and
                // reattaches base disks left from an earlier disk snapshot; after that no disks
                // handle may be open.
                ClearSnapshot(CancellationToken.None);
                EnsureDiskHandleNotOpen();

                var openedDisks = OpenAllDisks();
                try
                {
                    foreach (var disk in openedDisks)
                    {
                        // Every base disk is detached, forced, before any snapshot file is
                        // created.
                        _hyperVWmiVirtualMachine.DetachVirtualDisk(disk.Value.BaseFileName, true);
                    }

                    var diskSnapshotPaths = new List<string>();
                    foreach (var disk in openedDisks)
                    {
                        disk.Value.TakeSnapshot(null);
                        diskSnapshotPaths.Add(disk.Value.SnapshotFileName);
                    }

                    // The opened disks are disposed before their snapshot files are attached. The
                    // finally block disposes them again, so they are also released when any step
                    // throws, though disks already detached stay detached.
                    foreach (var disk in openedDisks)
                    {
                        disk.Value.Dispose();
                    }

                    foreach (var diskSnapshotPath in diskSnapshotPaths)
                    {
                        AttachDiskInternal(diskSnapshotPath);
                    }
                }
                finally
                {
                    foreach (var disk in openedDisks)
                    {
                        disk.Value.Dispose();
                    }
                }
            });
        }

        public void ClearSnapshot(CancellationToken cancellationToken)
        {
            // Checked outside ExecuteAction, so this InvalidOperationException reaches the caller
            // unwrapped, while a failure reading the count arrives as a HyperVException.
            if (SnapshotsCount > 0)
            {
                throw new InvalidOperationException(VirtualizationLocalization.ExportCannotBePerformed);
            }

            ExecuteAction(() =>
            {
                EnsureDiskHandleNotOpen();
                // Only acts when some attached file is a "-snapshot" disk; OpenAllDisks opens the
                // base disk for each, so HasSnapshot is asked of the base disk objects.
                if (HasSnapshotDisk)
                {
                    var openedDisks = OpenAllDisks();
                    try
                    {
                        var diskPathsToAttach = new List<string>();
                        foreach (var disk in openedDisks)
                        {
                            // For each disk with a snapshot, the snapshot file is detached, the
                            // Delete call is made and the base file is queued for reattachment;
                            // disks without a snapshot stay attached as they are.
                            if (disk.Value.HasSnapshot)
                            {
                                _hyperVWmiVirtualMachine.DetachVirtualDisk(disk.Value.SnapshotFileName, true);
                                disk.Value.Delete(VirtualDiskTarget.SnapshotAndBase);
                                diskPathsToAttach.Add(disk.Value.BaseFileName);
                            }
                        }

                        // Reattachment happens only after every opened disk object has been
                        // released.
                        foreach (var disk in openedDisks)
                        {
                            disk.Value.Dispose();
                        }

                        foreach (var diskPathToAttach in diskPathsToAttach)
                        {
                            AttachDiskInternal(diskPathToAttach);
                        }
                    }
                    finally
                    {
                        foreach (var disk in openedDisks)
                        {
                            disk.Value.Dispose();
                        }
                    }
                }
            });
        }

        public void AddNewDisk(
            string name, UInt64 capacityInSectors, UInt64 bytesPerSector,
            Func<object, int, bool> progressCallback, object progressCallbackData,
            StorageBusType busType = StorageBusType.Unknown)
        {
            ExecuteAction(() =>
            {
                EnsureDiskHandleNotOpen();

                // The WMI machine maps the name to a file path; the same name must match DISK
                // followed by digits for the boot check below, or InvalidOperationException is
                // thrown.
                var diskPath = _hyperVWmiVirtualMachine.GetDiskPathFromName(name);
                string diskFileToAttach;

                var containsBootSystemVolume = DiskContainsBootSystemVolume(name);
                if (_isLocal)
                {
                    // Capacity in bytes is sectors times sector size, e.g. 2097152 sectors of 512
                    // bytes give 1073741824 bytes; only the local factory receives the Preallocate
                    // setting.
                    using (var virtualDisk = _vhdVirtualDiskFactory.Create(diskPath, capacityInSectors * bytesPerSector,
                        (uint)bytesPerSector, containsBootSystemVolume,
                        _hyperVVirtualMachineLocation.ExtendedParameters.Preallocate))
                    {
                        diskFileToAttach = virtualDisk.BaseFileName;
                    }
                }
                else
                {
                    using (var virtualDisk = _remoteHyperVWmiVirtualMachine.CreateVirtualDisk(diskPath,
                        capacityInSectors * bytesPerSector, (uint)bytesPerSector, containsBootSystemVolume))
                    {
                        diskFileToAttach = virtualDisk.BaseFileName;
                    }
                }

                // The created disk object is disposed before attaching, and the controller is
                // chosen by the same boot/system check.
                AttachDiskInternal(diskFileToAttach);
            });
        }

        public void VerifyVirtualDisksExportInfo(IEnumerable<IVirtualDiskExportInfo> disksToExport)
        {
        }

        public void VerifyConnect()
        {
            // Only a probe that the WMI machine answers; the count is discarded and, outside
            // ExecuteFunction, any exception reaches the caller unwrapped.
            _hyperVWmiVirtualMachine.GetSnapshotsCount();
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "That's OK")]
        public bool VerifyDiskIntegrity(string diskName)
        {
            return ExecuteFunction(() =>
            {
                // Releases any open disks handle first, so a handle that a caller holds is
                // disposed by this check.
                DisposeCurrentDisksHandle();

                var virtualDiskPath = _hyperVWmiVirtualMachine.GetDiskPathFromName(diskName);
                // For a snapshot disk the base disk is checked instead, e.g. disk1-snapshot
                // resolves to the path of disk1.
                var baseDiskPath = GetBaseDiskPathFromDiskPath(virtualDiskPath);
                // Any exception while opening, local or remote, means false; errors resolving the
                // path occur before the try and surface as HyperVException.
                try
                {
                    if (_isLocal)
                    {
                        using (_vhdVirtualDiskFactory.Open(baseDiskPath, true))
                        {
                            return true;
                        }
                    }
                    using (_remoteHyperVWmiVirtualMachine.OpenVirtualDisk(baseDiskPath, true))
                    {
                        return true;
                    }
                }
                catch
                {
                    return false;
                }
            });
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "That's OK")]
        public void DeleteDisk(string name, CancellationToken cancellationToken)
        {
            ExecuteAction(() =>
            {
                // Forcing applies to the detach and to the remote existence check, open and delete
                // whenever a token other than CancellationToken.None is passed; Remove passes
                // None, so its deletions are not forced.
                var possiblyForced = cancellationToken != CancellationToken.None;
                EnsureDiskHandleNotOpen();

                var virtualDiskPath = _hyperVWmiVirtualMachine.GetDiskPathFromName(name);
                var baseDiskPath = GetBaseDiskPathFromDiskPath(virtualDiskPath);
                // The disk is detached from the machine before its file is deleted.
                _hyperVWmiVirtualMachine.DetachVirtualDisk(virtualDiskPath, possiblyForced);

                if (_isLocal)
                {
                    // Existence is checked on the attached path, while the delete goes through the
                    // base disk. If opening or deleting that fails, the attached file itself is
                    // deleted. When both fail, the two exceptions are combined in an
                    // AggregateException, which is then wrapped as HyperVException.
                    if (File.Exists(virtualDiskPath))
                    {
                        try
                        {
                            using (var baseDisk = _vhdVirtualDiskFactory.Open(baseDiskPath, true))
                            {
                                baseDisk.Delete(VirtualDiskTarget.Current);
                            }
                        }
                        catch (Exception baseDiskDeleteException)
                        {
                            // May be it's standalone disk
                            try
                            {
                                File.Delete(virtualDiskPath);
                            }
                            catch (Exception diskDeleteException)
                            {
                                throw new AggregateException(baseDiskDeleteException, diskDeleteException);
                            }
                        }
                    }
                }
                else
                {
                    // Same order on a remote host, through the remote WMI object instead of the
                    // local file system.
                    if (_remoteHyperVWmiVirtualMachine.ExistVirtualDiskFile(virtualDiskPath, possiblyForced))
                    {
                        try
                        {
                            using (var baseDisk = _remoteHyperVWmiVirtualMachine.OpenVirtualDisk(baseDiskPath, possiblyForced))
                            {
                                baseDisk.Delete(VirtualDiskTarget.Current);
                            }
                        }
                        catch (Exception baseDiskDeleteException)
                        {
                            // May be it's standalone disk
                            try
                            {
                                _remoteHyperVWmiVirtualMachine.DeleteVirtualDiskFile(virtualDiskPath, possiblyForced);
                            }
                            catch (Exception diskDeleteException)
                            {
                                throw new AggregateException(baseDiskDeleteException, diskDeleteException);
                            }
                        }
                    }
                }
            });
        }

        public void ReorderDisks(DiskOrderingInfo orderingInfo)
        {
        }

        public IDictionary<uint, IVirtualDisk> HotDisksReplace()
        {
            throw new NotSupportedException();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public void Remove()
        {
            ExecuteAction(() =>
            {
                // Disks are listed with cancellation disabled and each is deleted by name through
                // DeleteDisk, so a failure arrives as a nested HyperVException; the machine itself
                // is deleted only after all disks are gone.
                var virtualDisks = GetVirtualDisksInternal(false);
                foreach (var virtualDiskPath in virtualDisks)
                {
                    var diskName = GetDiskNameFromPath(virtualDiskPath);
                    DeleteDisk(diskName, CancellationToken.None);
                }

                _hyperVWmiVirtualMachine.Delete(false);
            });
        }

        public bool CanIncreasePerformance()
        {
            return false;
        }

        /// <summary>
        /// Runs the action directly, in line with CanIncreasePerformance returning false.
        /// </summary>
        public void IncreasePerformance(Action action)
        {
            action();
        }

        /// <summary>
        /// Opens the base disk for every attached path, keyed by base disk name, so a base disk and
        /// its snapshot attached together are opened once. If any open fails, the disks opened so
        /// far are disposed before rethrowing; on success the caller owns them and must dispose
        /// them.
        /// </summary>
        private IDictionary<string, IVirtualDisk> OpenAllDisks()
        {
            var virtualDisks = GetVirtualDisksInternal();

            var openedDisks = new Dictionary<string, IVirtualDisk>();
            try
            {
                foreach (var virtualDiskPath in virtualDisks)
                {
                    var baseDiskPath = GetBaseDiskPathFromDiskPath(virtualDiskPath);
                    var diskName = GetDiskNameFromPath(baseDiskPath);
                    if (!openedDisks.ContainsKey(diskName))
                    {
                        var virtualDisk = _isLocal ? _vhdVirtualDiskFactory.Open(baseDiskPath, true) :
                            _remoteHyperVWmiVirtualMachine.OpenVirtualDisk(baseDiskPath, true);
                        openedDisks.Add(diskName, virtualDisk);
                    }
                }

                return openedDisks;
            }
            catch
            {
                foreach (var openedDisk in openedDisks)
                {
                    openedDisk.Value.Dispose();
                }
                throw;
            }
        }

        private IEnumerable<string> GetVirtualDisksInternal(bool canBeCancelled = true)
        {
            var virtualDisksPath = _hyperVWmiVirtualMachine.GetVirtualDisks(canBeCancelled);
            return virtualDisksPath;
        }

        private static string GetDiskNameFromPath(string path)
        {
            var diskName = Path.GetFileName(path);
            diskName = Path.ChangeExtension(diskName, string.Empty);
            diskName = diskName.TrimEnd('.');

            return diskName;
        }

        /// <summary>
        /// Everything from the first "-snapshot" in the file name onward is dropped and the rest is
        /// mapped through the WMI machine, e.g. D:\VMs\disk1-snapshot.vhdx gives the path for
        /// disk1; other paths are returned unchanged.
        /// </summary>
        private string GetBaseDiskPathFromDiskPath(string diskPath)
        {
            var diskName = GetDiskNameFromPath(diskPath);
            var snapshotSuffixIndex = diskName.IndexOf("-snapshot", StringComparison.OrdinalIgnoreCase);
            var baseDiskPath = snapshotSuffixIndex != -1 ? _hyperVWmiVirtualMachine.GetDiskPathFromName(diskName.Substring(0, snapshotSuffixIndex)) : diskPath;

            return baseDiskPath;
        }

        /// <summary>
        /// Takes the digits after the first DISK in the upper-cased name, e.g. disk12-snapshot
        /// gives 12; a name without that pattern throws InvalidOperationException, and digits
        /// beyond the uint range make uint.Parse throw.
        /// </summary>
        private static uint GetDiskNumberFromName(string name)
        {
            var diskName = name.ToUpperInvariant();
            var regex = new Regex(@"DISK(\d+)(-SNAPSHOT)?", RegexOptions.Compiled);
            var diskMatch = regex.Match(diskName);
            if (diskMatch.Success)
            {
                var diskNumber = uint.Parse(diskMatch.Groups[1].Value, CultureInfo.InvariantCulture);
                return diskNumber;
            }
            throw new InvalidOperationException(SafeFormatter.Format(VirtualizationLocalization.Culture,
                VirtualizationLocalization.DiskNameHasInvalidNameFormat, name));
        }

        private static bool IsDiskSnapshotAtPath(string path)
        {
            var diskName = GetDiskNameFromPath(path);
            var result = diskName.EndsWith("-snapshot", StringComparison.OrdinalIgnoreCase);
            return result;
        }

        /// <summary>
        /// Disks holding a boot or system volume go on IDE, and all others go on SCSI.
        /// </summary>
        private void AttachDiskInternal(string diskPath)
        {
            var diskName = GetDiskNameFromPath(diskPath);
            var controllerType = DiskContainsBootSystemVolume(diskName) ? VirtualMachineStorageController.Ide : VirtualMachineStorageController.Scsi;
            // For a Windows Server 2003 x86 guest, a SCSI disk moves to IDE while DiskNames,
            // queried from WMI at this moment, lists fewer than 3 disks; e.g. with 2 attached it
            // goes to IDE, with 3 it stays on SCSI and a warning is logged.
            if (_commonAgentMetadata.OSVersion == OperatingSystemFamily.WindowsServer2003 &&
                _commonAgentMetadata.OSArchitecture == ProcessorArchitecture.I386 &&
                controllerType == VirtualMachineStorageController.Scsi)
            {
                if (DiskNames.Count() < 3)
                {
                    controllerType = VirtualMachineStorageController.Ide;
                }
                else
                {
                    _logger.Warn("SCSI controllers are not supported in Windows XP 32 bits guest OS in Hyper-V. " +
                                 "No available Ide controllers have been found in virtual machine {0}. " +
                                 "Disk '{1}' will be attached to SCSI controller", Name, diskName);
                }
            }

            _hyperVWmiVirtualMachine.AttachVirtualDisk(diskPath, controllerType);
        }

        /// <summary>
        /// True when any metadata volume flagged boot or system lists this disk's number; e.g.
        /// disk0 with a boot volume on disk number 0 gives true.
        /// </summary>
        private bool DiskContainsBootSystemVolume(string diskName)
        {
            var diskNumber = GetDiskNumberFromName(diskName);
            var containsBootSystemVolume = _commonAgentMetadata.Volumes.Any(
                vol => (vol.IsBoot || vol.IsSystem) && vol.DiskNumbers.Any(number => number == diskNumber));

            return containsBootSystemVolume;
        }

        private void DisposeCurrentDisksHandle()
        {
            if (_currentDisksHandle != null)
            {
                _currentDisksHandle.Dispose();
                _currentDisksHandle = null;
            }
        }

        /// <summary>
        /// Guard for the methods that change attached disks; a handle left open from OpenDisks
        /// makes them fail.
        /// </summary>
        private void EnsureDiskHandleNotOpen()
        {
            if (_currentDisksHandle != null)
            {
                throw new InvalidOperationException(VirtualizationLocalization.TheDisksAreAlreadyOpen);
            }
        }

        private void EnsureDiskHandleOpen()
        {
            if (_currentDisksHandle == null)
            {
                throw new InvalidOperationException(VirtualizationLocalization.TheDisksHaveNotBeenOpen);
            }
        }

        /// <summary>
        /// Runs the delegate and turns any exception, even an existing HyperVException, into a new
        /// HyperVException with the original as its inner exception, after logging the delegate's
        /// method name; nested calls therefore nest the wrappers.
        /// </summary>
        private static void ExecuteAction(Action action)
        {
            try
            {
                action();
            }
            catch (Exception e)
            {
                _logger.DebugException(e, "Operation '{0}' with VHD failed.", action.Method.Name);
                throw new HyperVException(VirtualizationLocalization.OperWithVhdVirtualDiskFailed, e);
            }
        }

        /// <summary>
        /// Same wrapping for delegates that return a value.
        /// </summary>
        private static T ExecuteFunction<T>(Func<T> func)
        {
            try
            {
                return func();
            }
            catch (Exception e)
            {
                _logger.DebugException(e, "Operation '{0}' with VHD failed.", func.Method.Name);
                throw new HyperVException(VirtualizationLocalization.OperWithVhdVirtualDiskFailed, e);
            }
        }

        /// <summary>
        /// Disposes the WMI machine and clears both references to it, then any open disks handle;
        /// repeated calls do nothing. After this, members that reach the WMI machine see a null
        /// field.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (!_disposed)
                {
                    if (_hyperVWmiVirtualMachine != null)
                    {
                        _hyperVWmiVirtualMachine.Dispose();
                        _hyperVWmiVirtualMachine = null;
                        _remoteHyperVWmiVirtualMachine = null;
                    }
                    DisposeCurrentDisksHandle();
                    _disposed = true;
                }
            }
        }
    }
}
