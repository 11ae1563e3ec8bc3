/*
 * Attaches an EBS volume to the EC2 instance this core runs on, then finds which local disk it
 * became by comparing the VDS disk list before and after the attach, clears that disk's read-only
 * flag and returns its name. Detaching goes through a shared helper. Attach and detach are
 * serialized by one lock and share a count of volumes attached through this object. The shell
 * hardware detection service is stopped around attaches and restarted when that count falls back
 * to zero, but only if this object was the one that stopped it. The core's instance is looked up
 * from cached metadata and kept for later calls.
 */
namespace Replay.Common.Implementation.Virtualization.EC2
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.ServiceProcess;
    using System.Threading;

    using Microsoft.SqlServer.Management.Smo;

    using Replay.Common.Contracts.Cloud.Credentials;
    using Replay.Common.Contracts.Metadata;
    using Replay.Common.Implementation.Storage;
    using Replay.Common.Implementation.Virtualization.EC2Api;
    using Replay.Logging;

    /// <summary>
    /// Helper class to mount and unmount EBS disks to the current EC2 instance
    /// </summary>
    [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Mounter", Justification = "no")]
    public sealed class EbsDiskMounter : IEbsDiskMounter
    {
        /// <summary>The one place this is defined.</summary>
        private const string ShellHardwareDetectionServiceName = "ShellHWDetection";
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        private readonly ICoreMetadataService _coreMetadataService;
        private readonly IMetadataCacheServiceAdapter _metadataCacheServiceAdapter;
        /// <summary>
        /// Held for the whole attach or detach, so the disk lists taken before and after an attach
        /// are not changed by another attach or detach through this object.
        /// </summary>
        private readonly Object _mountLock = new Object();
        private readonly IEC2ServerFactory _serverFactory;
        private readonly StorageServiceVds _vdsService;
        /// <summary>
        /// Incremented on each attach and decremented by DetachInternal after a detach call
        /// returns; reaching zero triggers the restart of the hardware detection service.
        /// </summary>
        private int _attachCount = 0;
        /// <summary>
        /// Set only when StopShellHardwareDetectionService found the service running and stopped
        /// it, so the restart never starts a service this object did not stop.
        /// </summary>
        private bool _restartHardwareDetectionService;
        /// <summary>
        /// Holds the instance found by GetCoreInstance; while it is null, each call looks the
        /// instance up again.
        /// </summary>
        private IEC2Instance _coreInstance;
        
        /// <summary>
        /// Initializes a new instance of the <see cref="EbsDiskMounter"/> class.
        /// </summary>
        /// <param name="coreMetadataService">The core metadata service.</param>
        /// <param name="serverFactory">The server factory.</param>
        /// <param name="storageFactory">The storage factory.</param>
        /// <param name="metadataCacheServiceAdapter">The metadata cache service adapter.</param>
        public EbsDiskMounter(ICoreMetadataService coreMetadataService, IEC2ServerFactory serverFactory, IStorageServiceFactory storageFactory, IMetadataCacheServiceAdapter metadataCacheServiceAdapter)
        {
            _coreMetadataService = coreMetadataService;
            _serverFactory = serverFactory;
            _metadataCacheServiceAdapter = metadataCacheServiceAdapter;
            // The cast uses as, so this field is null if the factory returns a different storage
            // service type.
            _vdsService = storageFactory.ForceCreateVds() as StorageServiceVds;
        }

        /// <summary>Attach the EBS volume to Core and return the drive letter.</summary>
        /// <param name="credentials">The credentials.</param>
        /// <param name="volume">Volume to attach</param>
        /// <returns>Drive to which the disk was attached.</returns>
        public string AttachDisk(AmazonCredentials credentials, IEC2Volume volume)
        {
            // Resolved outside the lock; a failed lookup throws before any lock, counter or
            // service change.
            IEC2Instance coreInstance = this.GetCoreInstance(credentials);

            if (coreInstance == null)
            {
                throw new InvalidOperationException("Non-null instance object expected");
            }

            CoreMetadata cm = this._coreMetadataService.GetCurrent(CancellationToken.None);

            _logger.Info("Attaching volume {0} to {1}", volume.VolumeId, coreInstance.InstanceId);
            lock (this._mountLock)
            {
                if (!cm.IsEc2Instance)
                {
                    throw new InvalidOperationException(VirtualizationLocalization.CanOnlyMountEbsVolumesWithinEC2);
                }
                
                // Baseline of (disk name, disk id) pairs; whatever appears beyond it after the
                // attach is taken to be the new volume.
                IEnumerable<Tuple<string, string>> diskList = GetDiskList();

                // The count is raised before the attach call, so the failure path's DetachInternal
                // can lower it again.
                if (Interlocked.Increment(ref _attachCount) > 0)
                {
                    _logger.Debug("Stopping {0} so it does not interfere with export operation", ShellHardwareDetectionServiceName);
                    StopShellHardwareDetectionService();
                }

                try
                {
                    coreInstance.AttachVolume(volume, false);
                }
                catch (InvalidOperationException ex)
                {
                    // Assume we got "Only one instance of a volume in the same resource can be attached to an instance"
                    _logger.DebugException(ex, "Exception caught attaching disk; already attached?");
                }

                // Wait until it shows up (we need to know the volume to confirm)
                for (int waitCounter = 0; waitCounter < 5; waitCounter++)
                {
                    // Each try sleeps 10 seconds before listing disks, so the five tries wait
                    // about 50 seconds in total.
                    Thread.Sleep(10 * 1000);

                    IEnumerable<Tuple<string, string>> diskListAfterAttach = this.GetDiskList();

                    // There should be one new disk... but let's double-check to be safe
                    IEnumerable<Tuple<string, string>> difference = diskListAfterAttach.Except(diskList);
                    
                    // Only exactly one new pair is accepted; none or several new disks keep the
                    // loop waiting, because the new volume could not be told apart from the
                    // others.
                    if (difference.Count() == 1)
                    {
                        // Fresh metadata is fetched here because the list from GetDiskList holds
                        // only names and ids, not disk objects.
                        using (var storageMetadata = this._vdsService.GetMetadata(false, false, false, false) as IStorageMetadataVds)
                        {
                            if (storageMetadata == null)
                            {
                                throw new UnsupportedVersionException();
                            }

                            // Item2 is the disk id stored as text by GetDiskList, parsed back to a
                            // Guid to find the disk object.
                            var disk = storageMetadata.FindDisk(Guid.Parse(difference.First().Item2.ToString()));
                            if (disk == null)
                            {
                                throw new InvalidOperationException("Non-null disk expected");
                            }

                            disk.SetReadOnly(false);
                        }

                        _logger.Debug("Volume {1} local name is {0} (try {2})", difference.First().Item1, volume.VolumeId, waitCounter + 1);
                        // Item1 is the disk name, which is what callers receive as the mounted
                        // drive.
                        return difference.First().Item1;
                    }
                }

                // All right, we failed; detach the volume and throw
                _logger.Warn("Disk count was the same before and after attach; cannot determine where it was mounted");

                // Delay before detaching
                Thread.Sleep(10 * 1000);

                // Undoes the attach and lowers the count before throwing, so a failed attach can
                // still bring the count back to zero and restart the service.
                this.DetachInternal(coreInstance, volume.VolumeId);

                throw new InvalidOperationException(VirtualizationLocalization.CouldNotDetermineMountedDisk);
            }
        }

        /// <summary>Detach the volume</summary>
        /// <param name="credentials">The credentials.</param>
        /// <param name="volume">Volume to detach.</param>
        public void DetachDisk(AmazonCredentials credentials, IEC2Volume volume)
        {
            lock (this._mountLock)
            {
                IEC2Instance coreInstance = this.GetCoreInstance(credentials);
                if (coreInstance == null)
                {
                    throw new InvalidOperationException("Non-null instance object expected");
                }

                _logger.Info("Detaching volume {0} from {1}", volume.VolumeId, coreInstance.InstanceId);

                this.DetachInternal(coreInstance, volume.VolumeId);
            }
        }

        /// <summary>
        /// Detaches, waits 10 seconds, then lowers the count. An InvalidOperationException from any
        /// step is logged and not rethrown; if DetachVolume itself throws, the count is not
        /// lowered.
        /// </summary>
        private void DetachInternal(IEC2Instance instance, string volumeId)
        {
            try
            {
                instance.DetachVolume(volumeId);
                Thread.Sleep(10 * 1000);

                // Only the decrement that reaches zero restarts the service. For example, after
                // two attaches the first detach leaves 1, and only the second detach restarts it.
                if (Interlocked.Decrement(ref this._attachCount) == 0)
                {
                    _logger.Debug("Restarting {0}", ShellHardwareDetectionServiceName);
                    this.StartShellHardwareDetectionService();
                }
            }
            catch (InvalidOperationException ex)
            {
                _logger.DebugException(ex, "Error detaching volume");
            }
        }

        /// <summary>
        /// Region, zone and instance id come from the cached core metadata; they are used to build
        /// an EC2 server client and find the instance by id.
        /// </summary>
        private IEC2Instance GetCoreInstance(AmazonCredentials credentials)
        {
            if (this._coreInstance != null)
            {
                _logger.Debug("Using cached local core {0}", this._coreInstance.InstanceId);
                return this._coreInstance;
            }

            // Try to get Core's instance via the cache
            _logger.Debug("Getting local core's instance");
            CoreMetadata cm = this._metadataCacheServiceAdapter.GetCached();
            var loc = new EC2BasicLocation();

            // This assumes Core and Converter are running this same DLL, but should work well enough
            loc.Region = cm.Ec2Metadata.Region;
            loc.Zone = cm.Ec2Metadata.Zone;

            IEC2Server server = this._serverFactory.Create(loc, credentials);
            IEC2Instance instance = server.FindInstanceById(cm.Ec2Metadata.InstanceId);
            if (instance != null)
            {
                _logger.Debug("Found local core instance ID {0}", instance.InstanceId);
            }

            // A null result is stored too, but the check above treats null as missing, so a failed
            // lookup is retried on the next call.
            this._coreInstance = instance;
            return instance;
        }

        private IEnumerable<Tuple<string, string>> GetDiskList()
        {
            // Throws UnsupportedVersionException when the storage metadata is not the VDS kind.
            using (var storageMetadata = this._vdsService.GetMetadata(false, false, false, false) as IStorageMetadataVds)
            {
                if (storageMetadata == null)
                {
                    throw new UnsupportedVersionException();
                }

                // ToList materializes the pairs before the metadata is disposed. Tuple equality
                // compares both items, so Except in AttachDisk matches on name and id together.
                var diskList = storageMetadata.Disks.Select(dsk => new Tuple<string, string>(dsk.Name, dsk.Id.ToString())).ToList();
                return diskList;
            }
        }

        /// <summary>
        /// Stops the service only if it is running and blocks until it reports stopped. A
        /// Win32Exception or InvalidOperationException, for example when the service does not
        /// exist, is logged and the attach goes on.
        /// </summary>
        private void StopShellHardwareDetectionService()
        {
            try
            {
                using (ServiceController sc = new ServiceController(ShellHardwareDetectionServiceName))
                {
                    if (sc.Status == ServiceControllerStatus.Running)
                    {
                        this._restartHardwareDetectionService = true;
                        sc.Stop();
                        sc.WaitForStatus(ServiceControllerStatus.Stopped);
                    }
                }
            }
            catch (Exception ex) when (ex is Win32Exception || ex is InvalidOperationException)
            {
                _logger.WarnException(ex, "Could not stop {0}, perhaps because it does not exist, will attempt export anyway", ShellHardwareDetectionServiceName);
            }
        }

        /// <summary>
        /// Starts the service only when the flag is set and the service is stopped, then waits for
        /// it to run. Only a Win32Exception is caught here.
        /// </summary>
        private void StartShellHardwareDetectionService()
        {
            if (this._restartHardwareDetectionService)
            {
                try
                {
                    using (ServiceController sc = new ServiceController(ShellHardwareDetectionServiceName))
                    {
                        if (sc.Status == ServiceControllerStatus.Stopped)
                        {
                            sc.Start();
                            sc.WaitForStatus(ServiceControllerStatus.Running);
                        }
                    }
                }
                catch (Win32Exception ex)
                {
                    _logger.WarnException(ex, "Could not restart {0}", ShellHardwareDetectionServiceName);
                }
            }
        }
    }
}
