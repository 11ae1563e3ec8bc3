/*
 * Exports into a vSphere virtual machine. The constructor finds the target VM through a cached ESX
 * server connection and updates it, or creates it when it is absent; the instance then opens,
 * adds, deletes, reorders and snapshots the VM's VMDK disks through a VDDK connection. Most
 * disk-changing methods refresh the vCenter session, take _currentDisksHandleLock, refuse to run
 * while a disks handle is open, and end by rebuilding the cached disk list, often after recreating
 * the VDDK connection. VerifyVirtualDisksExportInfo must run before AddNewDisk, because it picks
 * each disk's datastore by drawing down a shared free-space map. A SAN transport enables a mode in
 * which a named VM snapshot is created so VDDK can connect against it; that snapshot is removed
 * afterwards or on Dispose.
 */
namespace Replay.Common.Implementation.Virtualization.ESXi
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.Linq;
    using System.Threading;

    using Contracts;
    using Contracts.Export;
    using Contracts.Metadata.Storage;
    using Contracts.Virtualization;
    using Contracts.Virtualization.ESXi;
    using Contracts.Virtualization.VddkApi;
    using Contracts.Virtualization.VSphereApi;
    using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
    using Replay.Common.Implementation.Virtualization.VddkApi;
    using Replay.Common.Implementation.Virtualization.Vmdk;
    using Replay.Common.Implementation.Virtualization.VSphereApi;
    using Replay.Common.Implementation.Utilities;
    using Replay.Common.VddkApi.Contracts;
    using Replay.Common.VddkApi.Contracts.Exceptions;
    using Replay.Common.VddkApi.Contracts.NativeTypes;
    using Replay.Common.VddkApi.Implementation;
    using Replay.Localization.Base.Contracts;
    using Replay.Logging;

    using VimApi;

    using ConnectParameters = Replay.Common.VddkApi.Contracts.NativeTypes.ConnectParameters;

    /// <summary>
    ///     ESX Virtual Machine implementation class
    /// </summary>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "It is correct")]
    public sealed class ESXiVirtualMachine : IVddkApiVirtualMachine
    {
        #region Fields

        /// <summary>
        /// Snapshot name used by SAN advanced mode; GetSnapshotMoRef and ResetAdvancedMode treat a
        /// cached snapshot list that is empty, or that holds only this name, as advanced mode
        /// state.
        /// </summary>
        private const string AdvancedModeSnapshotName = "AdvancedModeSnapshot";

        private readonly IVmdkVirtualDiskFactory _virtualDiskFactory;
        private readonly VirtualMachineParameters _virtualMachineParameters;
        private readonly IVmwareEsxVirtualMachineLocation _location;
        private readonly IEsxServerCacheService _esxServerCacheService;
        private readonly CancellationToken _cancellationToken;

        private readonly EsxVirtualMachineLocation _nativelocation;

        private IEsxServerInternal _esxServer;
        private IVddkConnection _vddkConnection;
        private IEsxVirtualMachine _machine;
        /// <summary>
        /// Handle returned by OpenDisks or OpenDisksInReadOnly. Null means no handle is open, and
        /// every structural change to the disks requires that. It is volatile because
        /// HotDisksReplace and Dispose read it outside the lock.
        /// </summary>
        private volatile IVirtualMachineDisksHandle _currentDisksHandle;
        /// <summary>
        /// Guards _currentDisksHandle and serialises the disk-changing methods. Monitor locks are
        /// re-entrant, so a method already holding it can call EnsureDiskHandleNotOpen or
        /// ClearSnapshot, which lock it again.
        /// </summary>
        private readonly object _currentDisksHandleLock = new object();
        /// <summary>
        /// Disks of the VM as last read by ResetVirtualDiskList. The list is replaced after each
        /// change to the VM's disks, and it drives opening, deleting and reordering.
        /// </summary>
        private List<EsxVirtualMachineDisk> _virtualDisks = new List<EsxVirtualMachineDisk>();
        /// <summary>
        /// Datastore chosen for each exported disk by VerifyVirtualDisksExportInfo. AddNewDisk
        /// looks entries up by disk number, so this stays null until that method has run.
        /// </summary>
        private Dictionary<IVirtualDiskExportInfo, string> _diskDatastoreIdDictionary;
        /// <summary>
        /// Storage profile for each exported disk. It is set only for the VMStorage-with-profile
        /// and Individual allocation policies; otherwise it keeps its previous value.
        /// </summary>
        private Dictionary<IVirtualDiskExportInfo, string> _diskStorageProfileIdDictionary;
        /// <summary>
        /// Cached snapshot names, read by HasSnapshotDisk, SnapshotsCount and the advanced mode
        /// checks without querying vCenter. For that reason every path that creates or removes
        /// snapshots refreshes or clears it.
        /// </summary>
        private List<string> _snapshots = new List<string>();
        private IVddkApi _vddkApi;

        #endregion

        #region Constructors and Finalizer

        /// <summary>
        /// Binds to the target VM. After taking an ESX server from the cache it either creates the
        /// VM and records the setup status reported by creation, or rejects a powered-on VM and
        /// otherwise updates the existing one with the given parameters. It then loads the disk
        /// list and snapshot names and creates the VDDK API, whose proxy process description comes
        /// from the location.
        /// </summary>
        public ESXiVirtualMachine(
            IVmdkVirtualDiskFactory virtualDiskFactory,
            IEsxServerCacheService esxServerCacheService,
            IVmwareEsxVirtualMachineLocation location,
            VirtualMachineParameters virtualMachineParameters,
            IVddkApiFactory vddkApiFactory,
            CancellationToken cancellationToken)
        {
            _virtualDiskFactory = virtualDiskFactory;
            _location = location;
            _virtualMachineParameters = virtualMachineParameters;
            _esxServerCacheService = esxServerCacheService;
            // The rounding that follows changes the caller's parameters object in place. For
            // example, 1023 MB becomes 1024, 1025 MB becomes 1028, and multiples of 4 stay
            // unchanged.
            _cancellationToken = cancellationToken;

            // Round virtual machine's RAM size to 4 MB multiplier
            if (_virtualMachineParameters.RamMegabytes % 4 != 0)
            {
                // For some reason VMware refuses to create VM with this RAM size
                // Round ram size to 4 MB using rounding up
                _virtualMachineParameters.RamMegabytes += 4 - (_virtualMachineParameters.RamMegabytes % 4);
            }

            // Native copy of the requested location. For an existing VM it is replaced by the
            // machine's own location after UpdateVM.
            _nativelocation = LocationConverter(_location);

            _logger.Debug(
                "Received export request: server {0}, port {1}, user {2}, datacenter {3}, host {4}, pool {5}, default datastore {6}, uuid {7}",
                location.VcenterHost,
                location.VcenterPort,
                location.UserName,
                location.DatacenterId,
                location.ComputeResourceId,
                location.ResourcePoolId,
                location.DatastoreId,
                location.Uuid);

            // The server comes from a shared cache keyed by host, port and credentials. It is
            // handed back only through ReleaseEsxServer, so Dispose or the finalizer must run to
            // return it.
            _esxServer =
                _esxServerCacheService.GetEsxServer(
                    _location.VcenterHost,
                    _location.VcenterPort,
                    _location.UserName,
                    _location.Password) as IEsxServerInternal;

            _esxServerCacheService.KeepAliveConnection(_esxServer);

            // FindVM searches with the native location; a null result means no matching VM exists
            // and leads to creation.
            _machine = _esxServer.FindVM(_nativelocation);

            if (_machine == null)
            {
                _logger.Debug(
                    "VM not found - creating new instance at datacenter {0}, host {1}, pool {2}, default datastore {3}",
                    _nativelocation.DatacenterId,
                    _nativelocation.ComputeResourceId,
                    _nativelocation.ResourcePoolId,
                    _nativelocation.DatastoreId);
                // The location's UUID is copied into the parameters so the new VM is created with
                // it.
                virtualMachineParameters.Uuid = _nativelocation.Uuid;
                _machine = _esxServer.CreateVM(_nativelocation, virtualMachineParameters, _cancellationToken);
                // Only the creation path takes its setup status from the machine; the update path
                // builds its own status below.
                ConfigurationSetupStatus = _machine.ConfigurationSetupStatus;
            }
            else
            {
                var summary = _machine.GetSummary();

                // A running VM cannot be exported into. A null summary lets the update go ahead.
                if (summary != null && summary.IsPoweredOn)
                {
                    throw new VirtualMachineIsOnlineException(
                        SafeFormatter.Format(
                            VirtualizationLocalization.Culture,
                            VirtualizationLocalization.VirtualMachineIsRunning,
                            location.Name));
                }

                // The rename is applied by the UpdateVM call that follows.
                if (_machine.Name != location.Name)
                {
                    virtualMachineParameters.Name = location.Name;
                }

                _machine = _esxServer.UpdateVM(_machine, virtualMachineParameters, _cancellationToken);

                // update native location from new machine
                _nativelocation = _machine.Location;

                // For an existing VM the status only records whether any configuration files were
                // supplied.
                ConfigurationSetupStatus = new ConfigurationSetupStatus
                {
                    ConfigurationProvided = !virtualMachineParameters.ConfigurationFiles.IsNullOrEmpty()
                };

                _logger.Debug(
                    "Found existing VM at datacenter {0}, host {1}, pool {2}, default datastore {3}",
                    _nativelocation.DatacenterId,
                    _nativelocation.ComputeResourceId,
                    _nativelocation.ResourcePoolId,
                    _nativelocation.DatastoreId);
            }

            // The disk list and snapshot names are loaded once here; later methods rely on these
            // caches until they refresh them.
            ResetVirtualDiskList();

            _snapshots = _machine.GetSnapshotNames().ToList();

            // The next line needs the factory to return a VddkApiProxy and the location to
            // implement IVMProxyProcessDescriptor.
            _vddkApi = vddkApiFactory.Create(_cancellationToken);
            (_vddkApi as VddkApiProxy).ProxyProcessDescription = ((IVMProxyProcessDescriptor)location).ProxyProcessDescription;
        }

        /// <summary>
        ///     Destructor
        /// </summary>
        ~ESXiVirtualMachine()
        {
            // The finalizer only returns the ESX server to the cache. Dispose does the same and
            // then suppresses finalization.
            ReleaseEsxServer();
        }

        #endregion

        #region Public Properties

        public string Name => _location.Name;

        /// <summary>
        ///     Gets a value indicating whether the VM has a snapshot disk
        /// </summary>
        public bool HasSnapshotDisk => _snapshots.Count > 0;

        /// <summary>
        /// Counts the cached names rather than querying vCenter; ClearSnapshot refuses to run when
        /// this count exceeds one.
        /// </summary>
        public int SnapshotsCount => _snapshots.Count;

        /// <summary>
        ///     Gets the disk names of the VM
        /// </summary>
        public IEnumerable<string> DiskNames => _virtualDisks.Select(x => x.DiskName);

        /// <summary>
        /// Returns the current VM wrapper. ClearSnapshot replaces it with the result of UpdateVM,
        /// so the value can change during the object's life.
        /// </summary>
        public IEsxVirtualMachine InternalMachine => _machine;

        public IVirtualMachineLocation Location => _location;

        /// <summary>
        /// Reflects the constructor's RAM rounding and any rename.
        /// </summary>
        public VirtualMachineParameters Parameters => _virtualMachineParameters;

        /// <summary>
        ///     Gets the number of sectors per track for VMFS/VMDK disks
        /// </summary>
        public ushort SectorsPerHead
        {
            get { return _virtualDiskFactory.SectorsPerHead; }
        }

        /// <summary>
        ///     Gets the number of heads for VMFS/VMDK disks
        /// </summary>
        public ushort HeadsPerCylinder
        {
            get { return _virtualDiskFactory.HeadsPerCylinder; }
        }

        public bool SupportsHotDiskReplace => true;

        public bool SupportsReconnection => true;

        /// <summary>
        /// Set once in the constructor: creation takes the machine's status, and update records
        /// only whether configuration files were provided.
        /// </summary>
        public ConfigurationSetupStatus ConfigurationSetupStatus { get; }

        #endregion

        #region Public Methods and Operators

        /// <summary>
        /// Converts using the disk factory's single VMDK geometry, so the result is the same
        /// whichever disk is named.
        /// </summary>
        public Tuple<ushort, ushort, ushort> TranslateSectorOffsetToChsTuple(ulong sectorOffset, string diskName)
        {
            return _virtualDiskFactory.TranslateSectorOffsetToChsTuple(sectorOffset);
        }

        /// <summary>
        /// Opens every disk read-write and wraps them in one handle, holding the lock so no other
        /// disk change can interleave. Only one handle may exist at a time. The handle's close
        /// callback clears _currentDisksHandle only if it still holds that same handle, so a stale
        /// callback cannot drop a newer handle. If building the handle fails, every disk opened
        /// here is disposed before the exception propagates.
        /// </summary>
        public IVirtualMachineDisksHandle OpenDisks()
        {
            lock (_currentDisksHandleLock)
            {
                EnsureDiskHandleNotOpen();
                ReconnectIfNecessary();

                IEnumerable<Tuple<string, IVmdkVirtualDisk>> disks = OpenAllDisks(false);

                try
                {
                    _currentDisksHandle =
                        new VddkVirtualMachineDisksHandle(
                            _vddkApi,
                            disks.Select(d => new Tuple<string, IVirtualDisk>(d.Item1, d.Item2)),
                            handle =>
                            {
                                lock (_currentDisksHandleLock)
                                {
                                    if (_currentDisksHandle == handle)
                                    {
                                        _currentDisksHandle = null;
                                    }
                                }
                            });

                    return _currentDisksHandle;
                }
                catch
                {
                    foreach (var disk in disks)
                    {
                        disk.Item2.Dispose();
                    }

                    throw;
                }
            }
        }

        /// <summary>
        /// Works like OpenDisks, except that each disk is opened with OpenFlags.ReadOnly.
        /// </summary>
        public IVirtualMachineDisksHandle OpenDisksInReadOnly()
        {
            lock (_currentDisksHandleLock)
            {
                EnsureDiskHandleNotOpen();
                ReconnectIfNecessary();

                IEnumerable<Tuple<string, IVmdkVirtualDisk>> disks = OpenAllDisks(true);

                try
                {
                    _currentDisksHandle = new VddkVirtualMachineDisksHandle(
                        _vddkApi,
                        disks.Select(d => new Tuple<string, IVirtualDisk>(d.Item1, d.Item2)),
                        handle =>
                        {
                            lock (_currentDisksHandleLock)
                            {
                                if (_currentDisksHandle == handle)
                                {
                                    _currentDisksHandle = null;
                                }
                            }
                        });

                    return _currentDisksHandle;
                }
                catch
                {
                    foreach (var disk in disks)
                    {
                        disk.Item2.Dispose();
                    }

                    throw;
                }
            }
        }

        /// <summary>
        /// Creates one VM snapshot named with the current UTC time, then a disk-level snapshot on
        /// each disk, and refuses when any snapshot already exists. After the VM snapshot, the VDDK
        /// connection is rebuilt and the disk list reread so the disks open against the new state.
        /// If a disk snapshot throws, all VM snapshots are removed before rethrowing. Each disk's
        /// batch is ended and the disk disposed whether or not its snapshot succeeded.
        /// </summary>
        public void TakeSnapshot()
        {
            var connection =
                _esxServerCacheService.GetEsxServer(
                    _location.VcenterHost,
                    _location.VcenterPort,
                    _location.UserName,
                    _location.Password) as IEsxServerInternal;

            // Refreshes the vCenter session on the cached server before the snapshot state is
            // read.
            connection.Connection.RefreshConnection(_cancellationToken);

            lock (_currentDisksHandleLock)
            {
                EnsureDiskHandleNotOpen();
                // Asks vCenter directly rather than trusting the cached _snapshots.
                string[] snapshotNames = _machine.GetSnapshotNames();
                if (snapshotNames != null && snapshotNames.Count() > 0)
                {
                    throw new VcenterException(VirtualizationLocalization.CannotTakeSSWhenSSAlreadyExist);
                }

                // The invariant culture keeps the snapshot name's format independent of machine
                // settings.
                var snapshotName = DateTime.UtcNow.ToString(CultureInfo.InvariantCulture);
                CreateMachineSnapshot(snapshotName);

                ResetVddkConnection(_cancellationToken);
                ResetVirtualDiskList();

                // All disks are opened read-write up front; the loop then walks the list that has
                // already been built.
                var disksToSnapshot = OpenAllDisks(false).Select(d => d.Item2);

                foreach (var disk in disksToSnapshot)
                {
                    try
                    {
                        // In the future, when we have multiple attachers, we should be notifying the
                        // attacher to begin a batch operation whenever we're altering the disk
                        disk.BeginBatch(VirtualDiskTarget.ProtectedDisk);
                        disk.TakeSnapshot();
                    }
                    catch
                    {
                        _machine.RemoveAllSnapshots(_cancellationToken);
                        throw;
                    }
                    finally
                    {
                        disk.EndBatch();
                        disk.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Returns the VM to its pre-snapshot state: it reverts to the current snapshot, removes
        /// all snapshots, reapplies the VM parameters and clears the cached names. A
        /// VcenterException from either the revert or the removal is logged and marks every disk in
        /// the cached list for deletion. The method refuses when more than one snapshot is cached,
        /// and it ends by rebuilding the VDDK connection and the disk list.
        /// </summary>
        public void ClearSnapshot(CancellationToken cancellationToken)
        {
            if (SnapshotsCount > 1)
            {
                throw new InvalidOperationException(VirtualizationLocalization.ExportCannotBePerformed);
            }

            _esxServer.Connection.RefreshConnection(cancellationToken);

            lock (_currentDisksHandleLock)
            {
                EnsureDiskHandleNotOpen();

                var mustDeleteDisks = false;
                try
                {
                    _machine.RevertCurrentSnapshot(cancellationToken);
                }
                catch (VcenterException e)
                {
                    _logger.WarnException(
                        e,
                        "Caught an exception trying to revert the VM, will delete disks");
                    mustDeleteDisks = true;
                }

                try
                {
                    _machine.RemoveAllSnapshots(cancellationToken);
                }
                catch (VcenterException e)
                {
                    _logger.WarnException(
                        e,
                        "Caught an exception trying to remove all snapshots");
                    mustDeleteDisks = true;
                }

                // UpdateVM runs even after a failure, and its result replaces _machine before any
                // disk is deleted.
                _machine = _esxServer.UpdateVM(_machine, _virtualMachineParameters, cancellationToken);

                // The cached names are cleared even when the removal failed.
                _snapshots.Clear();

                if (mustDeleteDisks) // We need to delete and re-create the disks if revert was unsuccessful
                {
                    foreach (var disk in _virtualDisks)
                    {
                        _logger.Info("Deleting disk {0}", disk.DiskName);
                        _machine.DeleteDisk(disk.DiskName, cancellationToken);
                    }
                }

                // A new VDDK connection follows the changed disk layout, and the rebuilt list no
                // longer contains deleted disks.
                ResetVddkConnection(cancellationToken);
                ResetVirtualDiskList();
            }
        }

        /// <summary>
        /// Adds a disk on the datastore chosen earlier by VerifyVirtualDisksExportInfo. Duplicate
        /// names are rejected with ArgumentException. Capacity in bytes is capacityInSectors times
        /// bytesPerSector; for example, 2,097,152 sectors of 512 bytes give 1 GiB. The disk is
        /// thick-provisioned unless the location asks for thin provisioning.
        /// </summary>
        public void AddNewDisk(
            string name,
            UInt64 capacityInSectors,
            UInt64 bytesPerSector,
            Func<object, int, bool> progressCallback,
            object progressCallbackData,
            StorageBusType busType = StorageBusType.SCSI)
        {
            _esxServer.Connection.RefreshConnection(_cancellationToken);

            lock (_currentDisksHandleLock)
            {
                EnsureDiskHandleNotOpen();

                if (_virtualDisks.Any(x => x.DiskName == name))
                {
                    throw new ArgumentException(
                        VirtualizationLocalization.TheSpecifiedDiskAddedToVm,
                        "name");
                }

                _logger.Debug("Adding disk '{0}' to VM '{1}'", name, _nativelocation.Name);

                // The disk number is parsed from the name starting at its fifth character, so a
                // name whose tail after four characters is 12 maps to disk 12. A non-numeric tail
                // throws FormatException.
                uint diskNumber = uint.Parse(name.Substring(4), CultureInfo.InvariantCulture);
                // First throws InvalidOperationException when no exported disk has this number. A
                // null dictionary, meaning VerifyVirtualDisksExportInfo never ran, throws
                // NullReferenceException.
                var dataStoreId = _diskDatastoreIdDictionary.First(x => x.Key.DiskNumber == diskNumber).Value;
                // Allocation policies without a profile leave the dictionary null, so AddDisk
                // receives a null profile.
                var storageProfile = _diskStorageProfileIdDictionary != null ? _diskStorageProfileIdDictionary.First(x => x.Key.DiskNumber == diskNumber).Value : null;

                _logger.Debug(
                    "Assigned disk {0} to datastore {1} (using policy {2})",
                    diskNumber,
                    dataStoreId,
                    _location.AllocationPolicy);

                // add new disk using disk number as key
                _machine.AddDisk(name, capacityInSectors * bytesPerSector, dataStoreId, _location.Provisioning != VmwareEsxDiskProvisioning.ThinProvisioned, _cancellationToken, busType, storageProfile);
                // Refreshing the list makes the new disk appear in later opens.
                ResetVirtualDiskList();
            }
        }

        /// <summary>
        /// Swaps each disk inside the open handle for a freshly opened disk on the same base and
        /// snapshot paths, keeps the old disk's Id, and returns the new disks keyed by disk number.
        /// It runs without the lock and returns an empty map when no handle is open.
        /// </summary>
        public IDictionary<uint, IVirtualDisk> HotDisksReplace()
        {
            Dictionary<uint, IVirtualDisk> result = new Dictionary<uint, IVirtualDisk>();
            if (_currentDisksHandle == null)
            {
                _logger.Debug("Current disks handle is null, no disks opened, nothing to replace");
                return result;
            }
            // A lost VDDK handle is renewed here, so the reopened disks use a live connection.
            ReconnectIfNecessary(); // Make sure the connection is still valid
            _virtualDisks.ForEach(
                vd =>
                {
                    var currentDisk = _currentDisksHandle.GetDisk(vd.DiskName);
                    var id = currentDisk.Id;
                    // The old disk is disposed before the new one is opened on the same paths.
                    currentDisk.Dispose();
                    var newDisk = _virtualDiskFactory.OpenExisting(_vddkConnection, vd.BaseDiskPath, vd.SnapshotDiskPath);
                    newDisk.Id = id;
                    _currentDisksHandle.ReplaceDisk(vd.DiskName, newDisk);
                    result.Add(vd.DiskNumber, newDisk);
                });
            return result;
        }

        /// <summary>
        /// Verifies that vSphere connection is valid
        /// </summary>
        public void VerifyConnect()
        {
            _esxServer.Connection.RefreshConnection(_cancellationToken);
        }

        public void StopVddkApiProxyProcess()
        {
            // The connection is closed before the VDDK API is told to exit; both fields keep their
            // references afterwards.
            _vddkConnection.Dispose();
            _vddkApi.Exit();
        }

        /// <summary>
        ///     Resets vddk connection
        /// </summary>
        public void ResetConnection()
        {
            // Reuses the VDDK connection while its handle is live; only a lost handle leads to a
            // new connection.
            ReconnectIfNecessary();
        }

        /// <summary>
        /// Clears any snapshot first, which can delete every disk when the revert fails, then
        /// deletes the named disk if it is in the cached list. An unknown name only refreshes the
        /// list. Throws when a disks handle is open or more than one snapshot is cached.
        /// </summary>
        public void DeleteDisk(string name, CancellationToken cancellationToken)
        {
            _esxServer.Connection.RefreshConnection(cancellationToken);

            lock (_currentDisksHandleLock)
            {
                EnsureDiskHandleNotOpen();
                // The nested ClearSnapshot takes the same lock again, which Monitor allows. It
                // also rebuilds the disk list, so the lookup below sees the disks as they are
                // after the revert.
                ClearSnapshot(cancellationToken);

                var diskToDelete = _virtualDisks.SingleOrDefault(x => x.DiskName == name);

                if (diskToDelete != null)
                {
                    _logger.Debug("Deleting disk '{0}' from VM '{1}'", name, _nativelocation.Name);
                    _machine.DeleteDisk(name, cancellationToken);
                }
                
                ResetVirtualDiskList();
            }
        }

        /// <summary>
        /// Detaches every disk and attaches them again with boot disks first. Disks are keyed by
        /// number in a SortedList, so a duplicate number throws ArgumentException. Within each
        /// group the order stays ascending because OrderByDescending is stable: disks 0, 1 and 2
        /// with boot disk 2 attach as 2, 0, 1.
        /// </summary>
        public void ReorderDisks(DiskOrderingInfo orderingInfo)
        {
            _esxServer.Connection.RefreshConnection(_cancellationToken);

            lock (_currentDisksHandleLock)
            {
                EnsureDiskHandleNotOpen();

                _logger.Debug("Detaching all disks from VM '{0}'", _nativelocation.Name);

                // create a map between disk number and disk to later infer the attach/detach orders
                var orderedDisks = new SortedList<uint, VirtualDisk>(_virtualDisks.Count);

                _virtualDisks.ForEach(disk =>
                    {
                        _logger.Debug(
                            "Adding disk {0} with name {1} to ordered disks list ...",
                            disk.DiskNumber,
                            disk.DiskName);
                        orderedDisks.Add(disk.DiskNumber, _machine.Configuration.FindDiskByName(disk.DiskName, true));
                    });

                // make boot disks come first
                VirtualDisk[] disksArray = orderedDisks
                                            .OrderByDescending(x => orderingInfo.BootDiskNumbers.Contains(x.Key))
                                            .Select(x => x.Value)
                                            .ToArray();

                // Detach and attach receive the same array, so the attach order is exactly the
                // computed order.
                _machine.DetachDisks(_cancellationToken, disksArray);
                
                _logger.Debug("Attaching ordered disks to VM '{0}'", _nativelocation.Name);
                _machine.AttachDisks(_cancellationToken, disksArray);

                // The VDDK connection is reopened after reattachment, then the disk list is
                // reread.
                ResetVddkConnection(_cancellationToken);
                ResetVirtualDiskList();
            }
        }

        /// <summary>
        /// Tears down in order: forgets the disk list, closes any open handle, removes the advanced
        /// mode snapshot, detaches leftover disks and closes the VDDK connection, returns the ESX
        /// server to the cache and disposes the VDDK API. ResetAdvancedMode also runs when no
        /// snapshot is cached, because All is true for an empty list. It can leave a fresh VDDK
        /// connection, which the next block closes.
        /// </summary>
        public void Dispose()
        {
            if (_virtualDisks != null)
            {
                _virtualDisks.Clear();
            }

            // The unlocked read skips taking the lock when nothing is open; the re-check under the
            // lock covers a handle closed in the meantime.
            if (_currentDisksHandle != null)
            {
                lock (_currentDisksHandleLock)
                {
                    if (_currentDisksHandle != null)
                    {
                        _currentDisksHandle.Dispose();
                        _currentDisksHandle = null;
                    }
                }
            }

            ResetAdvancedMode();

            if (_vddkConnection != null)
            {
                _esxServer.DetachRemainingVirtualDisksFromCurrentVirtualMachine(_cancellationToken);
                _vddkConnection.Dispose();
                _vddkConnection = null;
            }

            ReleaseEsxServer();

            if (_vddkApi != null)
            {
                _vddkApi.Dispose();
                _vddkApi = null;
            }
            GC.SuppressFinalize(this);
        }

        public bool VerifyDiskIntegrity(string diskName)
        {
            return true;
        }

        /// <summary>
        /// Deletes each disk and then the VM itself, all without cancellation.
        /// </summary>
        public void Remove()
        {
            _esxServer.Connection.RefreshConnection(CancellationToken.None);
            // Iterates over a copy because DeleteDisk calls ResetVirtualDiskList, which clears
            // _virtualDisks in place and would break enumeration of the live list.
            foreach (var disk in new List<EsxVirtualMachineDisk>(_virtualDisks))
            {
                // When we remove/detach the first disk the machine's internal data is messed up
                // which makes all other disks fail to detach
                DeleteDisk(disk.DiskName, CancellationToken.None);
            }

            _esxServer.DeleteVM(_machine, CancellationToken.None);
        }

        /// <summary>
        /// Plans where each exported disk goes before any disk is added. Disks are assigned in
        /// enumeration order against one shared free-space map, so each choice sees the space taken
        /// by earlier ones. The total (bytes to export for thin provisioning, full capacity
        /// otherwise) is used only in the not-enough-space message. ToDictionary throws on a
        /// repeated disk entry, and any space error from GetDatastoreIdForDisk stops the whole
        /// plan.
        /// </summary>
        public void VerifyVirtualDisksExportInfo(IEnumerable<IVirtualDiskExportInfo> disksToExport)
        {
            var datastoreTempFreeSpace = GetDatastores();
            var totalBytesToExport =_location.Provisioning == VmwareEsxDiskProvisioning.ThinProvisioned
                    ? disksToExport.Select(disk => disk.BytesToExport).Sum()
                    : disksToExport.Select(disk => disk.CapacityInBytes).Sum();

            _diskDatastoreIdDictionary = disksToExport.ToDictionary(disk => disk, disk => GetDatastoreIdForDisk(disk, datastoreTempFreeSpace, totalBytesToExport));

            FillDiskStorageProfiles(disksToExport);
        }
        
        /// <summary>
        /// Performance mode is offered only when the preferred transport is SAN.
        /// </summary>
        public bool CanIncreasePerformance()
        {
            return SupportsAdvancedMode();
        }

        /// <summary>
        /// Runs action with advanced mode switched on, and switches it off afterwards even if
        /// action throws.
        /// </summary>
        public void IncreasePerformance(Action action)
        {
            TurnOnAdvancedMode();

            try
            {
                action.Invoke();
            }
            finally
            {
                ResetAdvancedMode();
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Rereads the names from vCenter so the cache matches right after the snapshot is created.
        /// </summary>
        private void CreateMachineSnapshot(string snapshotName)
        {
            _machine.CreateSnapshot(snapshotName, _cancellationToken);
            _snapshots = _machine.GetSnapshotNames().ToList();
        }

        /// <summary>
        /// VMStorage with a profile gives every disk the location's profile. Individual takes each
        /// disk's profile from its mapping, and Single throws if a disk has no mapping or more than
        /// one. Any other policy leaves the dictionary as it was.
        /// </summary>
        private void FillDiskStorageProfiles(IEnumerable<IVirtualDiskExportInfo> disksToExport)
        {
            if (_location.AllocationPolicy == VmwareEsxDiskAllocation.VMStorage
                && !_location.StorageProfileId.IsNullOrEmpty())
            {
                _diskStorageProfileIdDictionary = disksToExport.ToDictionary(disk => disk,
                        disk => _location.StorageProfileId);
            }

            if (_location.AllocationPolicy == VmwareEsxDiskAllocation.Individual)
            {
                _diskStorageProfileIdDictionary = disksToExport.ToDictionary(disk => disk,
                    disk => _location.DiskStorageMappings.Single(x => x.DiskNumber == disk.DiskNumber).StorageProfileId);
            }
        }

        /// <summary>
        /// Reads the free space of each datastore on the target compute resource once. An unknown
        /// datacenter or compute resource yields an empty map, which makes the datastore lookup in
        /// GetDatastoreIdForDisk throw.
        /// </summary>
        private Dictionary<IEsxDatastore, ulong> GetDatastores()
        {
            var datastoreTempFreeSpace = new Dictionary<IEsxDatastore, ulong>();
            var esxDC = _esxServer.Datacenters.FirstOrDefault(x => x.Id == _nativelocation.DatacenterId);
            if (esxDC != null)
            {
                var esxCR =
                    esxDC.ComputeResources.FirstOrDefault(
                        x => x.Id == _nativelocation.ComputeResourceId);
                if (esxCR != null)
                {
                    foreach (var esxDS in esxCR.Datastores)
                    {
                        datastoreTempFreeSpace.Add(esxDS, esxDS.FreeSpace);
                    }
                }
            }

            return datastoreTempFreeSpace;
        }

        /// <summary>
        /// Chooses a datastore, checks that it can hold the disk, and deducts the space from the
        /// shared map. The default is the location's datastore. Individual uses the disk's mapping
        /// when one exists, and Automatic picks the datastore with the least free space that is
        /// still strictly larger than the disk. Example: with 100 GB free on A and 50 GB on B, a 40
        /// GB disk goes to B, leaving B with 10 GB; a following 20 GB disk then goes to A.
        /// </summary>
        private string GetDatastoreIdForDisk(IVirtualDiskExportInfo disk, Dictionary<IEsxDatastore, ulong> datastoreTempFreeSpace, ulong totalBytesToExport)
        {
            var capacityInBytes = disk.CapacityInBytes;
            // Thin disks count only the bytes to export; thick disks count their full capacity.
            var bytesToExport = _location.Provisioning == VmwareEsxDiskProvisioning.ThinProvisioned ? disk.BytesToExport : capacityInBytes;
            var diskdatastore = _nativelocation.DatastoreId; // use last known defined datastore
            switch (_location.AllocationPolicy)
            {
                case VmwareEsxDiskAllocation.Individual:
                    var diskStorage = _location.DiskStorageMappings.FirstOrDefault(x => x.DiskNumber == disk.DiskNumber);
                    if (diskStorage != null)
                    {
                        diskdatastore = diskStorage.DatastoreId;
                    }

                    break;
                case VmwareEsxDiskAllocation.Automatic:
                    // Let's see if we have a big enough datastore to contain the actual disk
                    var biggerThanNeededDatastores = datastoreTempFreeSpace.Where(x => (ulong)x.Value > bytesToExport);

                    // Use the datastore with the least free space that can still hold the disk
                    if (biggerThanNeededDatastores.Any())
                    {
                        var selectedEnoughDatastore = biggerThanNeededDatastores.OrderBy(x => x.Value).First();
                        diskdatastore = selectedEnoughDatastore.Key.Id;
                    }
                    break;
            }

            // First throws InvalidOperationException when the chosen id is not a datastore of the
            // compute resource.
            var datastore = datastoreTempFreeSpace.First(x => x.Key.Id == diskdatastore).Key;
            var requiredBytes = bytesToExport;

            // Search for the disk in the existing VM. Could be that this is a resync and thus the data might already be there
            var existingDisk = _virtualDisks.FirstOrDefault(x => x.DiskNumber == disk.DiskNumber && string.Equals(x.DataStoreName, datastore.Name, StringComparison.OrdinalIgnoreCase));
            if (existingDisk != null)
            {
                // Let's check usage from the datastore. This is real space allocation, regardless of whether we're thin or not.
                EsxUsageOnDatastoreInfo usageInfo = null;
                try
                {
                    usageInfo = _machine.GetStorageInfo().UsageOnDatastores.FirstOrDefault(
                        uod => uod.DatastoreId == datastore.Id);
                }
                catch (VcenterException ex)
                {
                    _logger.WarnException(
                        ex,
                        string.Format(CultureInfo.InvariantCulture, "Cannot get current virtual machine's usage information for datastore {0}. Suppose it's null", datastore.Id));
                }

                // A failed or missing usage lookup counts as zero, so the full requirement stands.
                // Otherwise, 40 GB to export with 30 GB already used needs 10 GB, and with 50 GB
                // used it needs nothing.
                var currentUsageOnVMWare = usageInfo == null
                                               ? 0
                                               : usageInfo.VirtualMachineSize;

                // In case the bytesToExport is lower than currentUsage we assume we're not consuming space by applying a change
                requiredBytes = requiredBytes > currentUsageOnVMWare
                                    ? requiredBytes - currentUsageOnVMWare
                                    : 0;
            }

            // The check uses the remaining planned space, while the message reports the
            // datastore's reported free space and the whole export total.
            if (datastoreTempFreeSpace[datastore] < requiredBytes)
            {
                throw new VcenterNotEnoughSpaceException(
                    SafeFormatter.Format(
                        VirtualizationLocalization.Culture,
                        VirtualizationLocalization.NotEnoughSpaceOnDatastore,
                        datastore.FreeSpace,
                        totalBytesToExport));
            }

            // The hardcoded 16 gigabytes accounts for the actual snapshot overhead on the disk
            var snapshotOverhead = ComputeSnapshotOverhead();

            // Each disk must also fit as one file with room for snapshot overhead. This uses full
            // capacity even for thin disks: with a 2 TB file size limit, any disk larger than 2 TB
            // minus 16 GiB is rejected.
            if (capacityInBytes + snapshotOverhead > datastore.MaxFileSize)
            {
                throw new VcenterNotEnoughSpaceException(
                    SafeFormatter.Format(
                        VirtualizationLocalization.Culture,
                        VirtualizationLocalization.DatastoreUnableToCreateDiskDueToSnapshotOverhead,
                        datastore.Name,
                        BytesFormatter.Format((long)capacityInBytes),
                        BytesFormatter.Format((long)snapshotOverhead),
                        BytesFormatter.Format((long)datastore.MaxFileSize)));
            }

            // Deducting here makes later disks in the same plan see less free space.
            datastoreTempFreeSpace[datastore] -= requiredBytes;
            return diskdatastore;
        }

        private static ulong ComputeSnapshotOverhead()
        {
            // 16 GiB, which is 17,179,869,184 bytes.
            return 16UL * 1024 * 1024 * 1024;
        }

        private void EnsureDiskHandleNotOpen()
        {
            // Re-entering the lock is allowed, so callers that already hold it can use this check.
            lock (_currentDisksHandleLock)
            {
                if (_currentDisksHandle != null)
                {
                    throw new InvalidOperationException(VirtualizationLocalization.TheDisksAreAlreadyOpen);
                }
            }
        }

        private void ResetVirtualDiskList()
        {
            // The old list is cleared in place before being replaced, which is why Remove loops
            // over a copy.
            _virtualDisks.Clear();

            var diskFiles = _machine.GetDiskNamesAndPaths();
            _virtualDisks = diskFiles.Files.ToList();
        }

        /// <summary>
        /// Opens each disk in the cached list on the current VDDK connection, in list order, with
        /// its base and snapshot paths. On any failure the disks already added are disposed, an
        /// unreachable host becomes a ReplayException, and any other error is rethrown unchanged.
        /// </summary>
        private IEnumerable<Tuple<string, IVmdkVirtualDisk>> OpenAllDisks(bool readOnly)
        {
            var openedDisks = new List<Tuple<string, IVmdkVirtualDisk>>();
            try
            {
                ReconnectIfNecessary();

                var openDiskFlag = readOnly ? OpenFlags.ReadOnly : OpenFlags.Normal;
                openedDisks.AddRange(
                    _virtualDisks.Select(
                        disk =>
                        new
                        { 
                            disk,
                            vmdkVirtualDisk = _virtualDiskFactory.OpenExisting(
                                _vddkConnection,
                                disk.BaseDiskPath,
                                disk.SnapshotDiskPath,
                                openDiskFlag)
                        })
                        .Select(a => new Tuple<string, IVmdkVirtualDisk>(a.disk.DiskName, a.vmdkVirtualDisk)));

                return openedDisks;
            }
            catch (Exception ex)
            {
                foreach (var disk in openedDisks)
                {
                    disk.Item2.Dispose();
                }

                TryExtractVddkApiExceptionAndThrowReplayException(ex);
                throw;
            }
        }

        /// <summary>
        /// Copies the location's identifiers and creation options into the native form used by the
        /// ESX server calls.
        /// </summary>
        private static EsxVirtualMachineLocation LocationConverter(IVmwareEsxVirtualMachineLocation location)
        {
            var result = new EsxVirtualMachineLocation
            {
                Uuid = location.Uuid,
                ComputeResourceId = location.ComputeResourceId,
                DatacenterId = location.DatacenterId,
                DatastoreId = location.DatastoreId,
                Name = location.Name,
                ResourcePoolId = location.ResourcePoolId,
                VirtualMachineVersion = location.VirtualMachineVersion,
                StorageProfileId = location.StorageProfileId,
                FolderId = location.FolderId
            };
            result.CreationDetails.UseVirtualMachineConfigurationFiles = location.UseVirtualMachineConfigurationFiles;
            result.CreationDetails.GenerateNewMacAddressAndUuid = location.GenerateNewMacAddressAndUuid;
            result.CreationDetails.RemoveRapidRecoveryKeys = location.RemoveRapidRecoveryKeys;

            return result;
        }

        private ConnectParameters CreateVddkConnection()
        {
            // Connects to the vCenter host and port with the server's SSL thumbprint and the
            // location's credentials, naming the VM by managed object id in the form "moref="
            // followed by _machine.Id.
            var connectParameters = new ConnectParameters
            {
                CredentialType = CredentialType.Specific,
                ServerName = _location.VcenterHost,
                ThumbPrint = _esxServer.SslThumbprint,
                VmxSpec = string.Format(CultureInfo.InvariantCulture, "moref={0}", _machine.Id),
                Port = (uint) _location.VcenterPort
            };
            connectParameters.Credentials.UID.UserName = _location.UserName;
            connectParameters.Credentials.UID.Password = _location.Password;

            return connectParameters;
        }

        /// <summary>
        /// Walks the InnerException chain to the first VddkApiException. Only a CannotConnectTohost
        /// error is translated, with the original kept as the inner exception; otherwise the method
        /// returns and the caller's throw rethrows the original.
        /// </summary>
        private static void TryExtractVddkApiExceptionAndThrowReplayException(Exception ex)
        {
            Exception innerex = ex;
            VddkApiException vddkex = null;
            while (innerex != null && (vddkex = innerex as VddkApiException) == null)
            {
                innerex = innerex.InnerException;
            }

            if (vddkex != null && vddkex.Error == (int) VixError.CannotConnectTohost)
            {
                // Raise an exception so export service can retry later
                throw new ReplayException(VirtualizationLocalization.ESXiHostIsNotAvailable, ex);
            }
        }

        /// <summary>
        ///     Resets disk manager instances
        /// </summary>
        private void ResetVddkConnection(CancellationToken cancellationToken)
        {
            // Disks still attached to this VM are detached before the old connection is closed;
            // ReconnectIfNecessary then opens the replacement.
            if (_vddkConnection != null)
            {
                _esxServer.DetachRemainingVirtualDisksFromCurrentVirtualMachine(cancellationToken);
                _vddkConnection.Dispose();
            }

            ReconnectIfNecessary();
        }

        /// <summary>
        ///     Reconnects to the VM if necessary.
        /// </summary>
        private void ReconnectIfNecessary()
        {
            // Test if the handle still exists
            if (_vddkConnection != null && _vddkApi.HandleExists(((VddkConnection)_vddkConnection).RawHandle))
            {
                // A live handle is kept as it is, so no new connection is made.
                return;
            }

            _logger.Debug(
                "Connection handle {0} doesn't exist anymore. Creating new vddk connection",
                _vddkConnection);

            if (_vddkConnection != null)
            {
                _vddkConnection.Dispose();
            }

            // Connects with the advanced mode snapshot's moref when there is one (otherwise null)
            // and with the location's preferred transport; Cleanup is then called with the same
            // parameters.
            var connectParameters = CreateVddkConnection();
            _vddkConnection = _vddkApi.ConnectEx(connectParameters, false, GetSnapshotMoRef(), _location.PreferredTransport);
            _vddkApi.Cleanup(connectParameters);

            _logger.Debug("Vddk connection with handle {0} was established", _vddkConnection);
        }

        private void TurnOnAdvancedMode()
        {
            // Creates the advanced mode snapshot only when a SAN transport is configured and no
            // snapshot exists; any existing snapshot leaves everything unchanged. Reconnecting
            // afterwards lets GetSnapshotMoRef point the connection at the new snapshot.
            if (SupportsAdvancedMode())
            {
                // Number of snapshots must be 0 BEFORE turning on advanced mode
                if (!_snapshots.Any())
                {
                    CreateMachineSnapshot(AdvancedModeSnapshotName);

                    ResetVddkConnection(CancellationToken.None);
                }
            }
        }

        private void ResetAdvancedMode()
        {
            // Number of snapshots must be one ONLY as we are removing advanced mode snapshot
            if (_snapshots.All(snapshotName => snapshotName == AdvancedModeSnapshotName))
            {
                // Reached when the cached names are empty or hold only the advanced mode snapshot;
                // every VM snapshot is then removed. vCenter errors are logged and swallowed, and
                // in that case the cached names are left untouched.
                try
                {
                    _logger.Debug("Reset snapshot");
                    _machine.RemoveAllSnapshots(CancellationToken.None);
                    _snapshots.Clear();

                    ResetVddkConnection(CancellationToken.None);
                }
                catch (VcenterException e)
                {
                    _logger.WarnException(e, "Caught an exception trying to remove all snapshots");
                }
            }
        }

        private string GetSnapshotMoRef()
        {
            string result = null;

            if (_snapshots.All(snapshotName => snapshotName == AdvancedModeSnapshotName))
            {
                // The lookup happens only when every cached name is the advanced mode name. With
                // no snapshots nothing matches and null is returned, so VDDK connects without a
                // snapshot.
                var advSnapshot = _machine.GetSnapshots().FirstOrDefault(x => x.Name == AdvancedModeSnapshotName);

                if (advSnapshot != null)
                {
                    result = advSnapshot.Mor.Value;
                }
            }

            return result;
        }

        private bool SupportsAdvancedMode()
        {
            // The check ignores case: a transport of "san" or "SAN" qualifies, while an empty or
            // null transport does not.
            return !string.IsNullOrEmpty(_location.PreferredTransport) &&
                   _location.PreferredTransport.ToUpperInvariant().Contains("SAN");
        }

        private void ReleaseEsxServer()
        {
            // Setting the field to null afterwards makes any later call do nothing.
            if (_esxServer != null)
            {
                _esxServerCacheService.ReleaseConnection(_esxServer);
                _esxServer = null;
            }
        }

        #endregion

        #region Fields

        /// <summary>
        /// One logger shared by all instances.
        /// </summary>
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        #endregion
    }
}
