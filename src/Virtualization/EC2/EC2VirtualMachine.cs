using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Amazon.EC2.Model;
using Replay.Common.Contracts.Cloud;
using Replay.Common.Contracts.Cloud.Credentials;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Implementation.Virtualization.EC2Api;
using Replay.Localization.Base.Contracts;
using Replay.Logging;

namespace Replay.Common.Implementation.Virtualization.EC2
{
    /// <summary>
    ///     Encapsulation of an EC2 instance
    /// </summary>
    public sealed class EC2VirtualMachine : IVirtualMachine
    {
        /// <summary>
        ///     Logger instance
        /// </summary>
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        ///     Factory for creating volumes
        /// </summary>
        private readonly IEbsVirtualDiskFactory _virtualDiskFactory;

        /// <summary>
        ///     Location of the instance
        /// </summary>
        private readonly IEC2VirtualMachineLocation _location;

        /// <summary>
        ///     Parameters of virtual machine. In case of EC2 it simply holds number of cores
        /// </summary>
        private readonly VirtualMachineParameters _virtualMachineParameters;

        /// <summary>
        ///     Factory for creating the server which hosts the instance
        /// </summary>
        private readonly IEC2ServerFactory _serverFactory;

        /// <summary>
        ///     Mounter which is used to attach disks to this host
        /// </summary>
        private readonly IEbsDiskMounter _diskMounter;

        /// <summary>
        ///     Server which hosts the instance
        /// </summary>
        private readonly IEC2Server _server;

        /// <summary>
        ///     Service for capturing the metadata of the agent
        /// </summary>
        private readonly IMetadataCacheServiceAdapter _metadataCacheService;

        /// <summary>
        ///     Disks
        /// </summary>
        private readonly IDictionary<string, IEbsVirtualDisk> _disks;

        /// <summary>
        ///     Credentials
        /// </summary>
        private readonly AmazonCredentials _credentials;

        /// <summary>
        ///     Metedata of source RP
        /// </summary>
        private readonly ICommonMetadata _agentMetadata;

        /// <summary>
        ///     Lock to ensure that <see cref="_instance"/>, <see cref="_disks"/> get updated in a synchronized fashion.
        /// </summary>
        private readonly object _diskLock = new object();

        /// <summary>
        ///     Lock to ensure serialized access to the <see cref="_currentDisksHandle"/>.
        /// </summary>
        /// <remarks>
        ///     This is a separate lock because we do not want to wait for snapshot to finish 
        ///     if the handle needs to be removed, so we have a different lock.
        ///     Holding both locks is a deadlock hazard, so don't do that.
        /// </remarks>
        private readonly object _currentDisksHandleLock = new object();

        /// <summary>
        ///     Disks, added to hack to work around WCF limitations.
        /// </summary>
        private IEnumerable<Tuple<string, IEbsVirtualDisk>> _disksHack;

        /// <summary>
        ///     The lock to synchronize access to <see cref="_disksHack"/>.
        /// </summary>
        private readonly object _disksHackLock = new object();

        /// <summary>
        ///     Instance
        /// </summary>
        private IEC2Instance _instance;

        /// <summary>
        ///     Currently opened disks descriptor.  Can be null if there is no handle.  No open disks while this is not null.
        /// </summary>
        private IVirtualMachineDisksHandle _currentDisksHandle;

        /// <summary>
        ///     Initializes a new instance of the <see cref="EC2VirtualMachine" /> class.
        /// </summary>
        /// <param name="serverFactory">
        ///     The server factory
        /// </param>
        /// <param name="virtualDiskFactory">
        ///     The virtual disk factory
        /// </param>
        /// <param name="location">
        ///     The location
        /// </param>
        /// <param name="diskMounter">
        ///     The disk mounter
        /// </param>
        /// <param name="metadataCacheService">
        ///     Service for capturing the metadata of the agent
        /// </param>
        /// <param name="virtualMachineParameters">
        ///     Parameters of virtual machine. In case of EC2 it simply holds number of cores
        /// </param>
        /// <param name="agentMetadata">
        ///     The metadata of source RP
        /// </param>
        /// <param name="credentials">
        ///     The access credentials
        /// </param>
        /// <exception cref="InvalidOperationException">Cannot create EC2 instance when not running in EC2</exception>
        /// <exception cref="Exception">Error creating or opening the instance</exception>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling",
            Justification = "yeah yeah")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Mounter", Justification = "is")]
        public EC2VirtualMachine(
            IEC2ServerFactory serverFactory,
            IEbsVirtualDiskFactory virtualDiskFactory,
            IEC2VirtualMachineLocation location,
            IEbsDiskMounter diskMounter,
            IMetadataCacheServiceAdapter metadataCacheService,
            VirtualMachineParameters virtualMachineParameters,
            ICommonMetadata agentMetadata,
            AmazonCredentials credentials)
        {
            _virtualDiskFactory = virtualDiskFactory;
            _location = location;
            _virtualMachineParameters = virtualMachineParameters;
            _serverFactory = serverFactory;
            _diskMounter = diskMounter;
            _metadataCacheService = metadataCacheService;
            _agentMetadata = agentMetadata;
            _credentials = credentials;

            _disks = new Dictionary<string, IEbsVirtualDisk>();
            // The name depends only on the location name, so every construction for the same
            // location looks up and reuses the same instance.
            Name = SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.EC2VirtualMachineStandBy, Location.Name);

            var coreMetadata = _metadataCacheService.GetCached();
            // The host must itself run in EC2, because the server below is created in the host's
            // region and zone, not the agent's.
            if (!coreMetadata.IsEc2Instance)
            {
                throw new InvalidOperationException(VirtualizationLocalization.CannotCreateEc2InstanceWhenNotRunninginEC2);
            }

            _server = _serverFactory.Create(
                new EC2BasicLocation
                {
                    Region = coreMetadata.Ec2Metadata.Region,
                    Zone = coreMetadata.Ec2Metadata.Zone
                }, credentials);

            var foundInstances = _server.FindInstancesByName(Name);
            if (foundInstances != null && foundInstances.Any())
            {
                // Terminated instances with the same name are skipped. If every match is
                // terminated, _instance stays null and a new instance is created below.
                _instance = foundInstances.FirstOrDefault(x => x.Status != VirtualMachineStatus.Terminated);
            }

            if (foundInstances == null || !foundInstances.Any() || _instance == null)
            {
                _logger.Debug("EC2 instance not found for {0}, creating", Name);
                CreateNewInstance(location);
                if (_instance == null)
                {
                    throw new InvalidOperationException(VirtualizationLocalization.InstanceForEC2WasNotCreated);
                }

                //to ensure that volume's policy (delete on termination) has been sent to the cloud, stop the instance
                _server.StopInstance(_instance.InstanceId);

                // This throws unless the refreshed status already reads Stopped right after the
                // stop request.
                EnsureInstanceNotRunning();

                // Remove the default volume EC2 created
                _instance.Refresh();

                var volumes = _instance.Volumes.ToList();
                foreach (var vol in volumes)
                {
                    try
                    {
                        _logger.Debug("Removing volume {0} from new instance {1}", vol.VolumeId, _instance.InstanceId);
                        _instance.DetachVolume(vol.VolumeId);
                        _server.DeleteVolume(vol);
                    }
                    catch (TimeoutException te)
                    {
                        _logger.WarnException(te, "Could not remove default volumes during instance creation.  Deleting instance.");
                        _server.TerminateInstance(_instance.InstanceId);
                        throw;
                    }
                }

                RefreshDisks();
            }
            else
            {
                _logger.Debug("Found EC2 instance {0} as {1}", Name, _instance.InstanceId);

                EnsureInstanceNotRunning();

                // Every volume still attached to a reused instance is detached and deleted before
                // the disk list is rebuilt.
                var volumes = _instance.Volumes.ToList();
                foreach (var vol in volumes)
                {
                    try
                    {
                        _logger.Debug("Removing volume {0} from new instance {1}", vol.VolumeId, _instance.InstanceId);
                        _instance.DetachVolume(vol.VolumeId);
                        _server.DeleteVolume(vol);
                    }
                    catch (TimeoutException te)
                    {
                        _logger.WarnException(te, "Could not remove default volumes during instance creation.  Aborting.");
                        throw;
                    }
                }

                RefreshDisks();
            }
        }

        /// <summary>
        ///     Gets the name of the instance.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        ///     Gets a value indicating whether there is a snapshot
        /// </summary>
        public bool HasSnapshotDisk => _disks.Values.Any(x => x.HasSnapshot);

        /// <summary>
        ///     Gets a count of snapshots
        /// </summary>
        public int SnapshotsCount => _disks.Values.Count(x => x.HasSnapshot);

        /// <summary>
        ///     Gets a list of all disk names
        /// </summary>
        public IEnumerable<string> DiskNames => _disks.Keys.ToList();

        /// <summary>
        ///     Gets the location of this VM
        /// </summary>
        public IVirtualMachineLocation Location => _location;

        /// <summary>
        /// Gets parameters of virtual machine
        /// </summary>
        public VirtualMachineParameters Parameters => _virtualMachineParameters;

        /// <summary>
        ///     Gets the number of virtual disk sectors per head in the cylinder, always 0.
        /// </summary>
        public ushort SectorsPerHead => 0;

        /// <summary>
        ///     Gets the number of virtual disk heads per track or cylinder, always 0.
        /// </summary>
        public ushort HeadsPerCylinder => 0;

        /// <summary>
        /// Gets a value indicating whether this target supports reconnection
        /// </summary>
        public bool SupportsReconnection => false;

        /// <summary>
        /// Gets a value indicating whether disks can be handed out anew after a write failure, always false.
        /// </summary>
        public bool SupportsHotDiskReplace => false;

        /// <summary>
        /// Gets an object that indicates whether configuration data has been provided.
        /// </summary>
        public ConfigurationSetupStatus ConfigurationSetupStatus => new ConfigurationSetupStatus { ConfigurationProvided = false };

        /// <summary>
        ///     Opens all the disk with the specified geometry
        /// </summary>
        /// <returns>
        ///     An <see cref="IVirtualMachineDisksHandle" />
        /// </returns>
        public IVirtualMachineDisksHandle OpenDisks()
        {
            _logger.Debug("Opening EBS volumes");

            EnsureInstanceNotRunning();

            IEnumerable<Tuple<string, IEbsVirtualDisk>> openDisks;

            // The opened list is built on the first call only, and later calls reuse it as long as
            // it is not null. If no disks were opened, the field stays null and the next call
            // tries again.
            lock (_disksHackLock)
            {
                if (_disksHack == null)
                {
                    _disksHack = OpenAllDisks();
                }

                openDisks = _disksHack;
            }

            if (openDisks == null)
            {
                return new EbsVirtualMachineDisksHandle(Enumerable.Empty<Tuple<string, IVirtualDisk>>(), null);
            }

            try
            {
                lock (_currentDisksHandleLock)
                {
                    // The release callback clears the field only when it still holds this same
                    // handle, so disposing an older handle after a newer one was opened leaves the
                    // newer one in place. It takes _currentDisksHandleLock again, which Monitor
                    // allows on the same thread.
                    _currentDisksHandle = new EbsVirtualMachineDisksHandle(
                        openDisks.Select(d => new Tuple<string, IVirtualDisk>(d.Item1, d.Item2)),
                        handle =>
                        {
                            lock (_currentDisksHandleLock)
                            {
                                // only unset _currentDisksHandle if it is us.  Just to be safe.
                                if (_currentDisksHandle == handle)
                                {
                                    _currentDisksHandle = null;
                                }
                            }
                        });

                    return _currentDisksHandle;
                }
            }
            catch
            {
                // If building the handle throws, the disks are disposed before the exception is
                // rethrown, while _disksHack still refers to them.
                foreach (var openDisk in openDisks)
                {
                    openDisk.Item2.Dispose();
                }

                throw;
            }
        }

        /// <summary>
        ///     Take a snapshot of the base volume
        /// </summary>
        public void TakeSnapshot()
        {
            lock (_diskLock)
            {
                foreach (var diskItem in _disks)
                {
                    // _diskLock is held for the whole loop, so adding, deleting or refreshing
                    // disks waits until every snapshot is taken.
                    diskItem.Value.TakeSnapshot(null, null);
                }
            }
        }

        /// <summary>
        ///     Clear the snapshot and delete the snap volume
        /// </summary>
        /// <param name="cancellationToken">
        ///     The cancellation Token.
        /// </param>
        public void ClearSnapshot(CancellationToken cancellationToken)
        {
            lock (_diskLock)
            {
                foreach (var diskItem in _disks)
                {
                    // Only the references on each disk are cleared. No volume is deleted here.
                    diskItem.Value.SnapshotVolume = null;
                    diskItem.Value.SnapshotFileName = null;
                }
            }
        }

        /// <summary>
        ///     Determines if virtual disk export offsets fit within the limits of a virtual geometry CHS.
        /// </summary>
        /// <param name="disksToExport">
        ///     Virtual Disk Export Info that contains offset information
        /// </param>
        public void VerifyVirtualDisksExportInfo(IEnumerable<IVirtualDiskExportInfo> disksToExport)
        {
        }

        /// <summary>
        ///     Connects and verifies that there is capacity to connect.
        /// </summary>
        public void VerifyConnect()
        {
        }

        /// <summary>
        ///     Add a new volume to the instance
        /// </summary>
        /// <param name="name">
        ///     Name of the new disk (to make the folder and globals)
        /// </param>
        /// <param name="capacityInSectors">
        ///     Capacity of the disk in sectors
        /// </param>
        /// <param name="bytesPerSector">
        ///     Size of a virtual sector in bytes
        /// </param>
        /// <param name="progressCallback">
        ///     A handle to call back with progress
        /// </param>
        /// <param name="progressCallbackData">
        ///     User data to pass to the callback
        /// </param>
        /// <param name="busType">
        ///     The storage Bus Type
        /// </param>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1100:DoNotOverloadOperatorEqualsOnReferenceTypes", Justification = "In the same class")]
        public void AddNewDisk(string name, ulong capacityInSectors, ulong bytesPerSector, Func<object, int, bool> progressCallback, object progressCallbackData, StorageBusType busType = StorageBusType.Scsi)
        {
            lock (_diskLock)
            {
                _logger.Debug("Adding new disk {0} to EC2 instance, capacity {1} sectors", name, capacityInSectors);

                var newDisk = _virtualDiskFactory.CreateNew(_credentials, name, _instance, _diskMounter, capacityInSectors);

                _logger.Debug("Disk added, ID: {0}", newDisk.BaseVolume.VolumeId);

                // Add throws ArgumentException on a duplicate name, and by then the factory has
                // already created the volume.
                _disks.Add(name, newDisk);
            }
        }

        /// <summary>
        ///     Delete a volume based on its object ID
        /// </summary>
        /// <param name="name">
        ///     Name of the disk (used as the key to find it in the disk collection)
        /// </param>
        /// <param name="cancellationToken">
        ///     The cancellation Token.
        /// </param>
        /// <exception cref="IOException">Disk with specified name not found</exception>
        public void DeleteDisk(string name, CancellationToken cancellationToken)
        {
            lock (_diskLock)
            {
                // The Dictionary indexer throws KeyNotFoundException for an unknown name. The null
                // check below only catches a key that was stored with a null value.
                var disk = _disks[name];

                if (disk == null)
                {
                    throw new InvalidDataException(VirtualizationLocalization.DiskInCollectionIsNotAnEbsDisk);
                }

                // The snapshot volume is deleted before the base volume. The entry is removed from
                // the collection only after both deletes succeed, so a failing delete leaves the
                // disk listed.
                if (disk.SnapshotVolume != null)
                {
                    _server.DeleteVolume(disk.SnapshotVolume);
                }

                _server.DeleteVolume(disk.BaseVolume);

                _disks.Remove(name);
            }
        }

        /// <summary>
        /// Reorders disks to match desired sequence
        /// </summary>
        /// <param name="orderingInfo">
        /// Required ordering to set
        /// </param>
        public void ReorderDisks(DiskOrderingInfo orderingInfo)
        {
        }

        /// <summary>
        /// Hands out the disks anew after a write failure; not supported.
        /// </summary>
        /// <returns>Never returns</returns>
        public IDictionary<uint, IVirtualDisk> HotDisksReplace()
        {
            throw new NotSupportedException();
        }

        /// <summary>
        ///     Close all disks and relinquish any resources
        /// </summary>
        public void Dispose()
        {
            Thread.Sleep(10000);

            // The handle is disposed before the disks, and only the disks still in the collection
            // are disposed.
            if (_currentDisksHandle != null)
            {
                _currentDisksHandle.Dispose();
            }

            foreach (var disk in _disks)
            {
                disk.Value.Dispose();
            }
        }

        /// <summary>
        /// Translate Sector offset to CHS
        /// </summary>
        /// <param name="sectorOffset">
        /// Sector offset to be translated
        /// </param>
        /// <param name="diskName">
        /// The name of the disk
        /// </param>
        /// <returns>
        /// Tuple with cylinder, head and track
        /// </returns>
        public Tuple<ushort, ushort, ushort> TranslateSectorOffsetToChsTuple(ulong sectorOffset, string diskName)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Verify disk integrity
        /// </summary>
        /// <param name="diskName">
        /// Disk name
        /// </param>
        /// <returns>
        /// True if the check success
        /// </returns>
        public bool VerifyDiskIntegrity(string diskName)
        {
            return true;
        }

        /// <summary>
        ///     Remove this instance and all disks
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "For log purposes only")]
        public void Remove()
        {
            try
            {
                _logger.Debug("Deleting disks... (" + _disks.Count + " found)");

                // This iterates over a copy because DeleteDisk removes entries from _disks, and
                // changing a Dictionary while enumerating it throws InvalidOperationException.
                foreach (var disk in new Dictionary<string, IEbsVirtualDisk>(_disks))
                {
                    disk.Value.Detach();

                    _logger.Debug("Deleting disk {0}", disk.Key);
                    DeleteDisk(disk.Key, CancellationToken.None);
                    _logger.Debug("{0} was successfully deleted", disk.Key);
                }
            }
            catch (Exception e)
            {
                lock (_diskLock)
                {
                    _disks.Clear();
                }

                _logger.ErrorException(e, "Error during deleting of EC2 disk.");
            }

            // This sits outside the try, so a failure to terminate reaches the caller.
            _server.TerminateInstance(_instance.InstanceId);
            _logger.Debug("{0} instance was successfully terminated", _instance.InstanceId);
        }

        /// <summary>
        ///     Gets a value indicating whether the target can increase performance of volume I/O operations
        /// </summary>
        /// <returns>False for now</returns>
        public bool CanIncreasePerformance()
        {
            return false;
        }

        /// <summary>
        ///     Executes action.
        /// </summary>
        /// <param name="action">
        ///     The action to perform
        /// </param>
        public void IncreasePerformance(Action action)
        {
            // The action runs directly, with no change to volume performance, which matches
            // CanIncreasePerformance returning false.
            action();
        }

        /// <summary>
        ///     Opens all disks attached to the VM
        /// </summary>
        /// <returns>
        ///     A collection of volumes.
        /// </returns>
        private IEnumerable<Tuple<string, IEbsVirtualDisk>> OpenAllDisks()
        {
            var openDisks = new List<Tuple<string, IEbsVirtualDisk>>();
            _logger.Debug("Opening all disks");

            try
            {
                lock (_diskLock)
                {
                    foreach (var disk in _disks.Values)
                    {
                        _logger.Trace("Analyzing disk {0} ({1})...", disk.DiskName, disk.Id);
                        var ebsDisk = disk;

                        // it may already be detached without us knowing about it
                        try
                        {
                            if (ebsDisk.HasSnapshot)
                            {
                                _logger.Debug("Detaching snap volume {0} from instance {1}", ebsDisk.SnapshotVolume.VolumeId, _instance.InstanceId);
                                _instance.DetachVolume(ebsDisk.SnapshotVolume.VolumeId);
                            }
                        }
                        catch (InvalidOperationException e)
                        {
                            _logger.DebugException(e, "Exception trying to detach; may already be detached");
                        }

                        try
                        {
                            // The base volume is detached only when it differs from the snapshot
                            // volume, because a snapshot volume with the same ID was already
                            // detached just above. An InvalidOperationException here is logged and
                            // ignored so a volume that is already detached does not stop the open.
                            if (!ebsDisk.HasSnapshot || ebsDisk.SnapshotVolume.VolumeId != ebsDisk.BaseVolume.VolumeId)
                            {
                                _logger.Debug("Detaching volume {0} from instance {1}", ebsDisk.BaseVolume.VolumeId, _instance.InstanceId);
                                _instance.DetachVolume(ebsDisk.BaseVolume.VolumeId);
                            }
                        }
                        catch (InvalidOperationException e)
                        {
                            _logger.DebugException(e, "Exception trying to detach; may already be detached");
                        }

                        // A disk with a snapshot exposes only the snapshot volume and sets
                        // SnapshotFileName. Otherwise the base volume is attached, BaseFileName is
                        // set, and AutoEnableIO is switched on for it.
                        if (ebsDisk.HasSnapshot)
                        {
                            _logger.Debug("Attaching snap disk {0} ({1})", ebsDisk.DiskName, ebsDisk.SnapshotVolume.VolumeId);
                            ebsDisk.SnapshotFileName = _diskMounter.AttachDisk(_credentials, ebsDisk.SnapshotVolume);
                        }
                        else
                        {
                            _logger.Debug("Attaching disk {0} ({1})", ebsDisk.DiskName, ebsDisk.BaseVolume.VolumeId);
                            ebsDisk.BaseFileName = _diskMounter.AttachDisk(_credentials, ebsDisk.BaseVolume);

                            var modifyVolumeAttributeRequest = new ModifyVolumeAttributeRequest
                            {
                                AutoEnableIO = true,
                                VolumeId = ebsDisk.BaseVolume.VolumeId
                            };
                            var response = _server.AmazonClient.ModifyVolumeAttribute(modifyVolumeAttributeRequest);
                            // This logs whether a response came back at all, not the value the
                            // attribute now has.
                            _logger.Debug("Status Auto-Enable Volume IO is '{0}' for {1}", response != null, ebsDisk.BaseVolume.VolumeId);
                        }

                        _logger.Trace("Add disk {0} to collection", ebsDisk.DiskName);
                        openDisks.Add(new Tuple<string, IEbsVirtualDisk>(ebsDisk.DiskName, ebsDisk));
                    }

                    // Null, not an empty list, means there are no disks. OpenDisks turns that into
                    // an empty handle with no release callback.
                    return openDisks.Count > 0 ? openDisks : null;
                }
            }
            catch (Exception e)
            {
                // Only disks already added to openDisks are disposed here. A disk whose attach
                // failed partway is not in the list.
                _logger.WarnException(e, "Error opening disks, backing out");
                foreach (var openDisk in openDisks)
                {
                    openDisk.Item2.Dispose();
                }

                throw;
            }
        }

        /// <summary>
        ///     Refresh all disks based on the current EC2 volume configuration
        /// </summary>
        private void RefreshDisks()
        {
            _logger.Debug("Refreshing EC2 disk list");
            lock (_diskLock)
            {
                // The collection is emptied before the refresh, so if Refresh or an Add throws,
                // the collection is left empty or only partly filled.
                _disks.Clear();

                _instance.Refresh();
                foreach (var volume in _instance.Volumes)
                {
                    // The "AAName" tag value becomes the disk key. An untagged volume gets a fresh
                    // GUID, so its key is different after every refresh. Two volumes with the same
                    // tag make Dictionary.Add throw ArgumentException.
                    var tagName = volume.FindTag("AAName");
                    if (string.IsNullOrEmpty(tagName))
                    {
                        tagName = Guid.NewGuid().ToString();
                    }

                    _logger.Debug("Adding disk {0} (ID {1}) to list", tagName, volume.VolumeId);

                    _disks.Add(tagName, _virtualDiskFactory.OpenExisting(_credentials, _instance, _diskMounter, volume, null));
                }
            }
        }

        /// <summary>
        ///     Create a new EC2 instance
        /// </summary>
        /// <param name="location">
        ///     The location to create the instance.
        /// </param>
        /// <exception cref="InvalidOperationException">Cannot create new instance if the RP did not originate in EC2</exception>
        private void CreateNewInstance(IEC2VirtualMachineLocation location)
        {
            _logger.Debug("Creating EC2 instance {0}", Name);
            // A new instance can only be modeled on an agent that carries EC2 metadata. Its
            // instance type, image, key pair and user data are all taken from it.
            if (_agentMetadata.Ec2Metadata == null)
            {
                throw new InvalidOperationException(VirtualizationLocalization.CannotCreateNewEc2InstanceWhenRPDidntOriginateinEC2);
            }

            // The key is imported before the instance is created so that the KeyPairName in the
            // request already exists. If the import is skipped, the request still carries whatever
            // name the metadata holds.
            ImportKey(_agentMetadata.Ec2Metadata.KeyPairName, _agentMetadata.Ec2Metadata.EncodedPublicKey);

            var request = new CreateInstanceRequest
            {
                Name = Name,
                InstanceType = _agentMetadata.Ec2Metadata.InstanceType,
                ImageId = _server.FindImageId(
                    _agentMetadata.Ec2Metadata.AmiId,
                    _agentMetadata.OSArchitecture == ProcessorArchitecture.X64
                        ? VirtualMachineArchitecture.x86_64
                        : VirtualMachineArchitecture.i386,
                    TranslateOperatingSystem(_agentMetadata.OSVersion)),
                KeyPairName = _agentMetadata.Ec2Metadata.KeyPairName
            };

            _instance = _server.CreateInstance(request, location, _agentMetadata.Ec2Metadata.UserData);
        }

        /// <summary>
        /// Import SSH key from RP
        /// </summary>
        /// <param name="keyPairName">Key name</param>
        /// <param name="encodedPublicKey">Public SSH key</param>
        /// <exception cref="FormatException">
        /// SSH key specified in RP's metadata is invalid and the key material was unable to be rendered into an OpenSshKey.
        /// </exception>
        private void ImportKey(string keyPairName, string encodedPublicKey)
        {
            _logger.Debug("Importing key {0} for EC2 instance {1}", keyPairName, Name);

            // Missing key data is not an error. The export continues without importing a key.
            if (string.IsNullOrEmpty(keyPairName) || string.IsNullOrEmpty(encodedPublicKey))
            {
                _logger.Warn("There is not enough information to import key. It may caused because RP was created by old agent's version '{0}'. Skip this step and try continue export", _agentMetadata.Version);
                return;
            }

            // An existing key pair with the same name is kept as is, even if its key material
            // differs from the agent's.
            if (_server.IsKeyExist(keyPairName))
            {
                _logger.Debug("The key '{0}' already exists", keyPairName);
                return;
            }

            _server.ImportKey(keyPairName, encodedPublicKey);
        }

        /// <summary>
        ///     Ensure the target instance is not running
        /// </summary>
        /// <exception cref="InvalidOperationException">Target instance is in an invalid state</exception>
        private void EnsureInstanceNotRunning()
        {
            _instance.Refresh();

            // Every state except Stopped is rejected, including transitional states such as
            // stopping.
            if (_instance.Status != VirtualMachineStatus.Stopped)
            {
                throw new InvalidOperationException(
                    VirtualizationLocalization.Ec2InstanceMustBeStoppedToDoExport);
            }
        }

        /// <summary>
        /// Converts a Replay OperatingSystemFamily to an EC2OperatingSystem
        /// </summary>
        /// <param name="family">Replay OperatingSystemFamily enumeraiton</param>
        /// <returns>Translated EC2 enum value</returns>
        /// <exception cref="NotSupportedException">EC2 cannot export from the given source OS</exception>
        private static VirtualMachineOperatingSystem TranslateOperatingSystem(OperatingSystemFamily family)
        {
            // Any family not listed falls through to NotSupportedException. Windows 2003 maps to
            // the R2 image.
            switch (family)
            {
                case OperatingSystemFamily.Windows2003Server:
                    return VirtualMachineOperatingSystem.Windows2003R2;
                case OperatingSystemFamily.Windows2008Server:
                    return VirtualMachineOperatingSystem.Windows2008;
                case OperatingSystemFamily.Windows2008ServerR2:
                    return VirtualMachineOperatingSystem.Windows2008R2;
                case OperatingSystemFamily.Windows2012Server:
                    return VirtualMachineOperatingSystem.Windows2012;
                case OperatingSystemFamily.Windows2012ServerR2:
                    return VirtualMachineOperatingSystem.Windows2012R2;
                case OperatingSystemFamily.Windows2016Server:
                    return VirtualMachineOperatingSystem.Windows2016;
                case OperatingSystemFamily.Windows2019Server:
                    return VirtualMachineOperatingSystem.Windows2019;
                case OperatingSystemFamily.Windows2022Server:
                    return VirtualMachineOperatingSystem.Windows2022;
            }

            throw new NotSupportedException(SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.CannotExportToEc2WithSourceOS, family));
        }
    }
}
