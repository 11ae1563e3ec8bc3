/*
 * Reads RAID controller state through WMI and turns it into a hierarchy of controllers,
 * enclosures, storage pools, storage volumes and physical disks. It also creates and deletes pools
 * and volumes, and starts and stops disk clears, through WMI methods and PercCliHelper command
 * lines. Most reads go through GetStorageObjects or FunctionWithDispose. Each one runs a query,
 * hands the resulting management objects to a filter and a factory, and disposes them once the
 * result has been fully built. All queries in the RAID namespace share one lazily created
 * WmiWrapper. Disk listing first gathers extents, drives, firmware versions and pools into an
 * LsiObjectsContainer so the per-disk factories only do dictionary lookups.
 */
using Replay.Common.Contracts.Appliance;
using Replay.Common.Contracts.CollectionAlgorithms;
using Replay.Common.Contracts.OperatingSystem.Provisioning;
using Replay.Common.Contracts.OperatingSystem.Provisioning.RaidObjects;
using Replay.Common.Contracts.WmiApi;
using Replay.Common.Implementation.Diagnostics;
using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
using Replay.Localization.Base.Contracts;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;

namespace Replay.Common.Implementation.OperatingSystem.Provisioning.RaidObjects
{
    /// <summary>
    /// Implements IStorageObjectsProvider. The domain objects it builds receive this provider as
    /// their first constructor argument, which lets them call back into it for children and
    /// operations.
    /// </summary>
    public sealed class LsiStorageObjectsProvider : IStorageObjectsProvider
    {
        #region Private Fields

        /// <summary>
        /// Used as Id, element name, enclosure name and chassis tag of the single enclosure made up
        /// for an internal controller that reports no chassis. GetDisks and IsStoragePoolValid
        /// compare an enclosure's Id with it, ignoring case, to choose their code path.
        /// </summary>
        private const string PseudoEnclosureIdentifier = "DL1000";
        /// <summary>
        /// Chain position given to every enclosure of an internal controller, both the made-up one
        /// and those read from backplane chassis.
        /// </summary>
        private const int InternalControllerPositionInChain = -1;
        /// <summary>
        /// Slot number given to disks found through the pseudo-enclosure path.
        /// StopDiskClearOperation returns at once for any slot below zero, so these disks are never
        /// sent a clear-stop command.
        /// </summary>
        private const int BrimsoteDefaultDriveSlotNumber = -1;

        private static readonly Logging.ILogger _logger = Logging.LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// The retry count and timeout are passed to the factory for the RAID namespace wrapper and
        /// are also reused by GetStorageVolumeDiskSystemNumber for its own retry loop.
        /// </summary>
        private readonly uint _retryCount;
        private readonly TimeSpan _retryTimeout;
        private readonly IWmiWrapperFactory _wmiWrapperFactory;

        /// <summary>
        /// Stays null until WmiWrapper is first read. The constructor opens no WMI connection.
        /// </summary>
        private IWmiWrapper _wmiWrapper;

        #endregion

        #region Constructors

        /// <summary>
        /// Only stores its arguments. The WMI wrapper is created on first use, so a construction
        /// that succeeds says nothing about whether the namespace can be reached.
        /// </summary>
        public LsiStorageObjectsProvider(IWmiWrapperFactory wmiWrapperFactory, uint retryCount, TimeSpan retryTimeout)
        {
            _retryCount = retryCount;
            _retryTimeout = retryTimeout;
            _wmiWrapperFactory = wmiWrapperFactory;
        }

        #endregion

        #region Properties

        private IWmiWrapper WmiWrapper
        {
            get
            {
                // Created once with the retry settings and reused for every later query against
                // this namespace. The service-tag and disk-number lookups create their own
                // wrappers for other namespaces instead.
                return _wmiWrapper ?? (_wmiWrapper = _wmiWrapperFactory.Create(@"\root\lsimr13", _retryCount, _retryTimeout));
            }
        }

        #endregion

        #region IStorageEnumerator Members

        /// <summary>
        /// GetController has three parameters, so this call resolves to the sequential
        /// GetStorageObjects overload and passes no container. Every controller instance is
        /// accepted, and each one triggers several further queries inside GetController.
        /// </summary>
        public IEnumerable<IController> GetControllers()
        {
            return GetStorageObjects<IController>(
                    query: @"SELECT * FROM LSIESG_MegaRAIDHBA",
                    parent: null,
                    sourceObjectsProvider: q => WmiWrapper.ExecuteQuery(q).ToList(),
                    isObjectValid: (mo, p) => true,
                    objectFactoryMethod: GetController
                );
        }

        public IController GetController(string controllerId)
        {
            // The query already filters by Name, and the predicate checks Name again ignoring
            // case. SingleOrDefault returns null when nothing matches and throws if two instances
            // pass the filter.
            return GetStorageObjects<IController>(
                        query: string.Format(CultureInfo.InvariantCulture,
                            @"SELECT * FROM LSIESG_MegaRAIDHBA WHERE Name='{0}'",
                            controllerId),
                        parent: null,
                        sourceObjectsProvider: q => WmiWrapper.ExecuteQuery(q).ToList(),
                        isObjectValid: (mo, p) => string.Compare(mo["Name"].ToString(), controllerId, StringComparison.OrdinalIgnoreCase) == 0,
                        objectFactoryMethod: GetController
                    ).SingleOrDefault();
        }

        /// <summary>
        /// An internal controller with no enclosures gets one synthesized enclosure. Its capacity
        /// is the sum of all the controller's disk extents and its service tag comes from the
        /// computer system product. Otherwise enclosures come from backplane chassis for an
        /// internal controller, or from enclosure chassis matched by SAS address for an external
        /// one.
        /// </summary>
        public IEnumerable<IEnclosure> GetEnclosures(IController controller)
        {
            if (!controller.HasEnclosures && controller.IsInternal)
            {
                var enclosureCapacity = GetEnclosureCapacityFromDiskExtents(controller.Id);
                var serviceTag = GetInternalEnclosureServiceTag();

                var enclosure = new Enclosure(this, controller, PseudoEnclosureIdentifier, PseudoEnclosureIdentifier, serviceTag,
                    enclosureCapacity, controller.FirmwareVersion, InternalControllerPositionInChain,
                    PseudoEnclosureIdentifier, PseudoEnclosureIdentifier);

                // A one-element collection keeps the return shape the same as in the queried case.
                return new Collection<IEnclosure>() { enclosure };
            }

            return GetStorageObjects<IEnclosure>(
                query: controller.IsInternal
                    ? string.Format(CultureInfo.InvariantCulture, @"SELECT * FROM LSIESG_BackplaneChassis WHERE Name='{0}'", controller.Id)
                    : string.Format(CultureInfo.InvariantCulture, @"SELECT * FROM LSIESG_EnclosureChassis WHERE RaidContrSasAddr='{0}'", controller.Id),
                parent: controller,
                sourceObjectsProvider: q => WmiWrapper.ExecuteQuery(q).ToList(),
                isObjectValid: (mo, p) => true,
                objectFactoryMethod: GetEnclosure
            );
        }

        /// <summary>
        /// The synthesized branch ignores enclosureId and always returns the pseudo-enclosure. In
        /// the queried branch enclosureId is inserted without quotes, unlike the controller Id, and
        /// SingleOrDefault yields null when no chassis matches.
        /// </summary>
        public IEnclosure GetEnclosure(IController controller, string enclosureId)
        {
            if (!controller.HasEnclosures && controller.IsInternal)
            {
                var enclosureCapacity = GetEnclosureCapacityFromDiskExtents(controller.Id);
                var serviceTag = GetInternalEnclosureServiceTag();

                return new Enclosure(this, controller, PseudoEnclosureIdentifier, PseudoEnclosureIdentifier, serviceTag,
                    enclosureCapacity, controller.FirmwareVersion, InternalControllerPositionInChain,
                    PseudoEnclosureIdentifier, PseudoEnclosureIdentifier);
            }

            return GetStorageObjects<IEnclosure>(
                query: controller.IsInternal
                    ? string.Format(CultureInfo.InvariantCulture, @"SELECT * FROM LSIESG_BackplaneChassis WHERE Name='{0}' AND OtherIdentifyingInfo={1}", controller.Id, enclosureId)
                    : string.Format(CultureInfo.InvariantCulture, @"SELECT * FROM LSIESG_EnclosureChassis WHERE RaidContrSasAddr='{0}' AND OtherIdentifyingInfo={1}", controller.Id, enclosureId),
                parent: controller,
                sourceObjectsProvider: q => WmiWrapper.ExecuteQuery(q).ToList(),
                isObjectValid: (mo, p) => true,
                objectFactoryMethod: GetEnclosure
            ).SingleOrDefault();
        }

        /// <summary>
        /// Queries every pool on the controller, not just those in this enclosure.
        /// IsStoragePoolValid then keeps those that belong here. Because GetStoragePool takes two
        /// parameters, this uses the parallel overload, so the per-pool RAID type queries run
        /// concurrently.
        /// </summary>
        public IEnumerable<IStoragePool> GetStoragePools(IEnclosure enclosure)
        {
            return GetStorageObjects<IStoragePool>(
                query: String.Format(CultureInfo.InvariantCulture, "SELECT * FROM LSIESG_StoragePool WHERE ComputerSystem_Name='{0}'", enclosure.Controller.Id),
                parent: enclosure,
                sourceObjectsProvider: q => WmiWrapper.ExecuteQuery(q).ToList(),
                isObjectValid: IsStoragePoolValid,
                objectFactoryMethod: GetStoragePool
            );
        }

        /// <summary>
        /// Uses the parallel overload through the two-parameter GetStorageVolume. Each volume also
        /// queries the Windows storage namespace for its disk number, with retries.
        /// </summary>
        public IEnumerable<IStorageVolume> GetStorageVolumes(IStoragePool storagePool)
        {
            return GetStorageObjects<IStorageVolume>(
                query: String.Format(CultureInfo.InvariantCulture, "SELECT * FROM LSIESG_StorageVolume WHERE StoragePool_InstanceID='{0}'", storagePool.InstanceId),
                parent: storagePool,
                sourceObjectsProvider: q => WmiWrapper.ExecuteQuery(q).ToList(),
                isObjectValid: (mo, p) => true,
                objectFactoryMethod: GetStorageVolume
            );
        }

        public IEnumerable<IPhysicalDisk> GetDisks(IEnclosure enclosure)
        {
            // Expected slot count for the enclosure type. The padding loop below tops the result
            // up to this number but never trims it.
            var disksCount = enclosure.Controller.IsInternal ? ApplianceModelConfiguration.InternalEnclosureDisksCount : ApplianceModelConfiguration.ExternalEnclosureDisksCount;

            string query;
            Func<ManagementObject, IStorageObject, LsiObjectsContainer, IPhysicalDisk> factoryMethod;
            // The pseudo-enclosure has no drive slots, so every physical drive on the system is
            // listed directly. A real enclosure is walked slot by slot through its chassis tag,
            // which also lets empty slots show up.
            if (EqualsOrdinalIgnoreCase(enclosure.Id, PseudoEnclosureIdentifier))
            {
                query = "SELECT * FROM LSIESG_PhysicalDrive";
                factoryMethod = GetPhysicalDiskOnBrimstoneApplianceModel;
            }
            else
            {
                query = String.Format(CultureInfo.InvariantCulture, "SELECT * FROM LSIESG_DriveSlot WHERE Chassis_Tag='{0}'", enclosure.ChassisTag);
                factoryMethod = GetPhysicalDiskOnGenericApplianceModel;
            }

            // The container is filled once up front so the per-disk factory does dictionary
            // lookups rather than several WMI queries per disk. ToDictionary throws if two pools
            // share an InstanceId.
            var objectsContainer = new LsiObjectsContainer();
            objectsContainer.StoragePools.AddRange(enclosure.GetStoragePools().ToDictionary(x => x.InstanceId));
            objectsContainer.BusTypes.Add(enclosure.Controller.Id, GetDiskBusType(enclosure.Controller.Id));
            objectsContainer.DiskExtents.AddRange(GetDiskExtents());
            objectsContainer.PhysicalDrives.AddRange(GetPhysicalDrives());
            objectsContainer.DiskFirmwareVersions.AddRange(GetDiskFirmwareVersions());
            objectsContainer.DiskDrives.AddRange(GetDiskDrives());

            // ToList gives a list that the padding below can add to. The sequence is already
            // fully read before FunctionWithDispose disposes the management objects.
            var disks = GetStorageObjects<IPhysicalDisk>(
                query: query,
                parent: enclosure,
                sourceObjectsProvider: q => WmiWrapper.ExecuteQuery(q).ToList(),
                isObjectValid: (m, p) => true,
                objectFactoryMethod: factoryMethod,
                container: objectsContainer).ToList();

            // Brimstone disk drives might report an invalid number or not display empty drive slots.
            while (disks.Count < disksCount)
            {
                // Each placeholder is marked removed with slot -1. With a configured count of 12
                // and 10 disks returned, two placeholders are appended, and CreateStoragePool will
                // then refuse to build a pool on this enclosure.
                disks.Add(GetDiskFromEmptyDriveSlot(enclosure));
            }

            return disks;
        }

        /// <summary>
        /// Picks the smallest existing pool of the requested RAID type that can hold at least 90%
        /// of the requested size, or builds a new pool from all free disks. It then creates the
        /// volume through the storage configuration service and waits for the job. The service
        /// object is disposed in the outer finally on every path, including the pool-too-small
        /// throw.
        /// </summary>
        public IStorageVolume CreateStorageVolume(IEnclosure enclosure, string name, ulong capacity, RaidType raidType)
        {
            _logger.Debug("Creating storage volume:\n\tName: {0}\n\tSize: {1}\n\tRaid type: {2}", name, capacity, raidType);

            var storagePools = GetStoragePools(enclosure);

            // Sorting by free space ascending makes FirstOrDefault below pick the tightest pool
            // that still fits, which leaves bigger pools for bigger volumes.
            var suitableStoragePools = storagePools
                .Where(sp => sp.RaidType == raidType)
                .OrderBy(sp => sp.FreeSpace);

            // Integer arithmetic divides first. With 1000 the result is 10 times 90, which is 900.
            // With 150 it is 1 times 90, which is 90.
            var minimalAllowedCapacity = (capacity / 100) * 90; // 90% of the requested capacity
            var optimalStoragePool = suitableStoragePools.FirstOrDefault(sp => sp.FreeSpace >= minimalAllowedCapacity);

            var storageConfigurationService = GetStorageConfigurationService(enclosure.Controller.Id);

            try
            {
                if (optimalStoragePool == null)
                {
                    _logger.Debug("There is no storage pool to host the volume. Creating a new one");

                    optimalStoragePool = CreateStoragePool(enclosure, raidType, storageConfigurationService);

                    // A freshly built pool that is still below the 90% floor is deleted before
                    // throwing, so a failed attempt leaves no unused pool behind.
                    if (optimalStoragePool.FreeSpace < minimalAllowedCapacity) // delete the storage pool if its size is less the requested volume size
                    {
                        _logger.Debug("Storage pool size {0} is less than minimal allowed volume size {1} (Volume requested size: {2}). Deleting the storage pool.",
                            optimalStoragePool.FreeSpace, minimalAllowedCapacity, capacity);

                        DeleteStoragePool(optimalStoragePool, storageConfigurationService);
                        throw new RaidException(SafeFormatter.Format(OperatingSystemServiceLocalization.Culture, OperatingSystemServiceLocalization.StoragePoolInsufficientlySizeError, optimalStoragePool.FreeSpace, 
                            Replay.Common.Containers.Implementation.Buffers.ByteCount.Format(capacity)));
                    }
                }

                // The pool is re-read so the current RemainingManagedSpace is used and the live
                // management object can be passed as InPool. The objects are disposed in the
                // matching finally.
                var spQuery = string.Format(CultureInfo.InvariantCulture, @"SELECT * FROM LSIESG_StoragePool WHERE InstanceId='{0}'",
                    optimalStoragePool.InstanceId);

                var spMos = WmiWrapper.ExecuteQuery(spQuery).ToList();
                try
                {
                    var spMo = GetSingleInstance(spMos, "LSIESG_StoragePool");

                    // Unboxing cast, which needs the property to come back as a boxed ulong.
                    var remainingSpace = (ulong)spMo["RemainingManagedSpace"];
                    var minimalCapacity = (capacity / 100) * 90; // 90% of the requested capacity

                    if (remainingSpace < minimalCapacity)
                    {
                        _logger.Debug("Storage pool size {0} is less than requested volume size {1}", remainingSpace, capacity);
                        throw new RaidException(SafeFormatter.Format(OperatingSystemServiceLocalization.Culture, OperatingSystemServiceLocalization.StoragePoolInsufficientlySizeError, remainingSpace, capacity));
                    }

                    // When the space lies between the floor and the request, the volume is shrunk
                    // to the floor. With a request of 1000 and 950 remaining, 900 is created. With
                    // 850 remaining, the check above has already thrown.
                    if (remainingSpace < capacity)
                    {
                        capacity = minimalCapacity;
                    }

                    _logger.Debug("Storage pool found, creating a new storage volume. Name: {0}, Capacity: {1}", name, capacity);

                    // The parameter object comes from the service's method definition, so property
                    // names must match that WMI method's signature.
                    var inParams = storageConfigurationService.GetMethodParameters("CreateOrModifyElementFromStoragePool");
                    inParams["ElementName"] = name;
                    inParams["ElementType"] = 2; // Storage Volume
                    inParams["InPool"] = spMo;
                    inParams["Size"] = capacity;

                    ManagementBaseObject outParams = null;
                    try
                    {
                        outParams = InvokeMethod("CreateOrModifyElementFromStoragePool", storageConfigurationService, inParams);
                    }
                    catch (RaidException e)
                    {
                        // Only a RaidException from InvokeMethod triggers the retry. Clear jobs
                        // are stopped on every disk of the chosen pool and the same parameters are
                        // sent once more. A second failure propagates.
                        _logger.WarnException(e, "Failed to create storage volume. Trying to cancel all active clear disk jobs and retry create storage volume.");
                        optimalStoragePool.GetDisks().ForEach(d => d.StopClear()); // MSH - 11687

                        outParams = InvokeMethod("CreateOrModifyElementFromStoragePool", storageConfigurationService, inParams);
                    }

                    // Job holds an object path. The ManagementObject built from it is refreshed
                    // with Get on every poll below.
                    var jobId = outParams["Job"].ToString();
                    var MO = new ManagementObject(jobId);
                    try
                    {
                        // Polls every 250 ms with no time limit until the job reaches a final
                        // state (7 completed; 8, 9 or 10 terminated, killed or exception). Any
                        // final state other than 7 throws.
                        var jobState = (ushort)MO["JobState"];
                        while (jobState != 7 && jobState != 8 && jobState != 9 && jobState != 10)
                        {
                            Thread.Sleep(250);
                            MO.Get();
                            jobState = (ushort)MO["JobState"];
                        }

                        if (jobState != 7)
                        {
                            throw new RaidException(SafeFormatter.Format(OperatingSystemServiceLocalization.Culture, OperatingSystemServiceLocalization.WmiMethodExecutionError, "CreateOrModifyElementFromStoragePool", jobState));
                        }
                    }
                    finally
                    {
                        MO.Dispose();
                    }

                    // Forward slashes in the returned path become doubled backslashes because the
                    // path is placed inside a WQL string literal, where a backslash has to be
                    // escaped.
                    var svPath = outParams["TheElement"].ToString().Replace("/", @"\\");
                    var svMo = GetManagementObjectFromPath(@"LSIESG_StorageVolume", svPath);
                    try
                    {
                        return GetStorageVolume(svMo, optimalStoragePool);
                    }
                    finally
                    {
                        svMo.Dispose();
                    }
                }
                finally
                {
                    // Runs after the volume object has been built or after any throw, so the pool
                    // instances stay alive while they are used as method input.
                    foreach (var mo in spMos) mo.Dispose();
                }
            }
            finally
            {
                storageConfigurationService.Dispose();
            }
        }

        /// <summary>
        /// Finds the volume among all volumes of its pool by DeviceId, returns it to the pool, and
        /// deletes the pool once it holds no more volumes. The same configuration service handles
        /// both calls and is disposed afterwards.
        /// </summary>
        public void DeleteStorageVolume(IStorageVolume storageVolume)
        {
            _logger.Debug("Deleting a storage volume. Name: {0}. Storage Pool: {1}, Enclosure: {2}, Controller: {3}",
                storageVolume.Name, storageVolume.StoragePool.Name, storageVolume.StoragePool.Enclosure.EnclosureName, storageVolume.StoragePool.Enclosure.Controller.Name);

            var svQuery = string.Format(CultureInfo.InvariantCulture,
                @"SELECT * FROM LSIESG_StorageVolume WHERE StoragePool_InstanceID='{0}'",
                storageVolume.StoragePool.InstanceId);

            ActionWithDispose(svQuery,
                q => WmiWrapper.ExecuteQuery(q).ToList(),
                svs =>
                {
                    // Single throws unless exactly one instance matches, ignoring case, so a
                    // volume that is already gone fails here before any method is invoked.
                    var sv = svs.Single(svMo => EqualsOrdinalIgnoreCase(svMo["DeviceId"].ToString(), storageVolume.DeviceId));
                    var storageConfigurationService = GetStorageConfigurationService(storageVolume.StoragePool.Enclosure.Controller.Id);
                    try
                    {
                        var inParams = storageConfigurationService.GetMethodParameters("ReturnToStoragePool");
                        inParams["TheElement"] = sv;

                        InvokeMethod("ReturnToStoragePool", storageConfigurationService, inParams);

                        // Asks the pool for its volumes again after the return, so the count
                        // reflects the deletion that has just happened.
                        if (!storageVolume.StoragePool.GetStorageVolumes().Any())
                        {
                            DeleteStoragePool(storageVolume.StoragePool, storageConfigurationService);
                        }
                    }
                    finally
                    {
                        storageConfigurationService.Dispose();
                    }
                }
                );
        }

        /// <summary>
        /// The setting is looked up by the RAID type's name and the controller Id.
        /// GetSingleManagementObject throws a RaidException if none or several match. Both values
        /// are unboxed as ushort.
        /// </summary>
        public ControllerStorageSettings GetControllerStorageSettings(IController controller, RaidType raidType)
        {
            var mo = GetStorageSettings(raidType, controller.Id);
            try
            {
                return new ControllerStorageSettings
                    {
                        ExtentStripeLengthMin = (ushort)mo["ExtentStripeLengthMin"],
                        RedundancyDiskCount = (ushort)mo["PackageRedundancyMax"],
                        RaidType = raidType
                    };
            }
            finally
            {
                mo.Dispose();
            }
        }

        public void SetStorageVolumeBootable(IStorageVolume storageVolume)
        {
            // Takes the text after the first underscore of DeviceId, so "ab_3" gives "3". Without
            // an underscore IndexOf returns -1, and the whole DeviceId is used.
            var virtualDiskId = storageVolume.DeviceId.Substring(storageVolume.DeviceId.IndexOf("_", StringComparison.OrdinalIgnoreCase) + 1);
            // Selects the -A argument of the command, 0 for an internal controller and 1 for any
            // other.
            var driveId = storageVolume.StoragePool.Enclosure.Controller.IsInternal ? 0 : 1;
            PercCliHelper.RunPercCliProcess(string.Format(CultureInfo.InvariantCulture, "-AdpBootDrive -Set -L{0} -A{1}", virtualDiskId, driveId));
        }

        /// <summary>
        /// Sends Erase to the controller's erasure service with the disk's single matching extent.
        /// Single throws if that disk's Tag matches no extent or several. Both management objects
        /// are disposed in nested finally blocks.
        /// </summary>
        public void StartDiskClearOperation(IPhysicalDisk disk)
        {
            var storageService = GetErasureService(disk.Enclosure.Controller.Id);
            try
            {
                var element = GetTargetDiskExtentManagementObjects(new List<IPhysicalDisk> { disk }).Single();
                try
                {
                    var inparams = storageService.GetMethodParameters("Erase");

                    inparams["Element"] = element;
                    inparams["ElementType"] = 3;

                    InvokeMethod("Erase", storageService, inparams);
                }
                finally
                {
                    element.Dispose();
                }
            }
            finally
            {
                storageService.Dispose();
            }
        }

        public void StopDiskClearOperation(IPhysicalDisk disk)
        {
            // Pseudo-enclosure disks and empty-slot placeholders carry negative slot numbers, so
            // they are skipped without running the command.
            if (disk.SlotNumber < 0) { return; }
            PercCliHelper.RunPercCliProcess(string.Format(CultureInfo.InvariantCulture, "-PDClear -Stop -PhysDrv [{0}:{1}] -a{2}",
                disk.Enclosure.Id, disk.SlotNumber, disk.Enclosure.Controller.Index));

            while (IsClearJobInProgress(disk))
            {
                // Sometimes disk clear job persists in progress state even when we're stopping it
                // and as a result we can't start a new one for some time. We need to wait until
                // the jobs stops for sure (MSH-11045 - Disk clear job fails silently)

                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Runs the command-line tool for one controller, enclosure and slot and reports whether
        /// its output contains the literal quoted text "In progress". Any other output, including
        /// an error, counts as not in progress.
        /// </summary>
        private static bool IsClearJobInProgress(IPhysicalDisk disk)
        {
            string result = PercCliHelper.RunPercCliProcess(String.Format(
                CultureInfo.InvariantCulture,
                "/c{0}/e{1}/s{2} show initialization J",
                disk.Enclosure.Controller.Index,
                disk.Enclosure.Id,
                disk.SlotNumber
            ));

            return result.Contains("\"In progress\"");
        }

        #endregion

        #region Private Methods

        /// <summary>
        /// Gathers the controller's identity and health from the instance itself and runs six more
        /// lookups keyed by its Name. The helpers that read a single property throw a RaidException
        /// when their class returns zero or several instances.
        /// </summary>
        private IController GetController(ManagementBaseObject controllerObject, IStorageObject parent, LsiObjectsContainer container)
        {
            var osInfoValue = controllerObject["OtherIdentifyingInfo"] as string[];
            var name = controllerObject["Name"].ToString();
            var healthState = (HealthState)(ushort)controllerObject["HealthState"];
            var elementName = controllerObject["ElementName"].ToString();
            // OtherIdentifyingInfo is read as a string array. A missing array or an empty one
            // gives a null tag, and SingleOrDefault throws if the array has more than one entry.
            var serviceTag = (osInfoValue == null) ? null : osInfoValue.SingleOrDefault();

            // HasEnclosures has to run first because IsInternalController takes its result to pick
            // the test it applies.
            var hasEnclosures = HasEnclosures(name);
            var isInternal = IsInternalController(name, hasEnclosures);
            var driverVersion = GetControllerDriverVersion(name);
            var connectorsCount = GetControllerConnectorsCount(name);
            var cacheSize = GetControllerCacheSize(name);
            var firmwareVersion = GetControllerFirmwareVersion(name);

            return new Controller(this, name, elementName, serviceTag, healthState, isInternal, firmwareVersion, driverVersion, connectorsCount, cacheSize, hasEnclosures);
        }

        /// <summary>
        /// Without enclosures the controller counts as internal only when the system reports no
        /// chassis at all. With enclosures it is internal when a backplane chassis is named after
        /// the controller.
        /// </summary>
        private bool IsInternalController(string controllerId, bool hasEnclosures)
        {
            // One way is to check if it is a part of the other chassis but this is provider dependent => no enclosures mean internal controller
            if (!hasEnclosures)
            {
                return FunctionWithDispose(
                    @"SELECT * FROM CIM_Chassis",
                    q => WmiWrapper.ExecuteQuery(q).ToList(),
                    mos => !mos.Any());
            }
            else
            {
                return FunctionWithDispose(
                    string.Format(CultureInfo.InvariantCulture, @"SELECT * FROM LSIESG_BackplaneChassis WHERE Name='{0}'", controllerId),
                    q => WmiWrapper.ExecuteQuery(q).ToList(),
                    mos => mos.Any());
            }
        }

        /// <summary>
        /// True when any chassis has a Name or a RaidContrSasAddr equal to the controller Id,
        /// ignoring case.
        /// </summary>
        private bool HasEnclosures(string controllerId)
        {
            return FunctionWithDispose(
                query: @"SELECT * FROM CIM_Chassis",
                sourceObjectsProvider: q => WmiWrapper.ExecuteQuery(q).ToList(),
                func: mos => mos.Any(m => HasCorrespondingChassis(controllerId, m) || HasCorrespondingAddress(controllerId, m))
            );
        }

        /// <summary>
        /// Reading a property that an instance does not have raises an exception from the
        /// management API. It is logged at trace level and counted as no match, so chassis of other
        /// classes do not stop the scan.
        /// </summary>
        private static bool HasCorrespondingChassis(string controllerId, ManagementObject chassi)
        {
            try
            {
                var chassiName = chassi["Name"] as string;
                return !String.IsNullOrEmpty(chassiName) && EqualsOrdinalIgnoreCase(chassiName, controllerId);
            }
            catch (Exception ex)
            {
                _logger.TraceException(ex, "Failed to get information about name from RAID controller {0}", controllerId);
            }
            return false;
        }

        private static bool HasCorrespondingAddress(string controllerId, ManagementObject chassi)
        {
            try
            {
                var chassiAddress = chassi["RaidContrSasAddr"] as string;
                return !String.IsNullOrEmpty(chassiAddress) && EqualsOrdinalIgnoreCase(chassiAddress, controllerId);
            }
            catch (Exception ex)
            {
                _logger.TraceException(ex, "Failed to get information about address from RAID controller {0}", controllerId);
            }
            return false;
        }

        /// <summary>
        /// Counts connectors whose SystemName equals the controller Id, ignoring case. It returns
        /// zero when none match.
        /// </summary>
        private int GetControllerConnectorsCount(string controllerId)
        {
            return FunctionWithDispose(
                    query: "SELECT * FROM CIM_PhysicalConnector WHERE CreationClassName LIKE '%Connector%'",
                    sourceObjectsProvider: q => WmiWrapper.ExecuteQuery(q).ToList(),
                    func: mos => mos.Select(m => m["SystemName"].ToString()).Count(sn => EqualsOrdinalIgnoreCase(sn, controllerId))
                );
        }

        private string GetControllerDriverVersion(string controllerId)
        {
            return FunctionWithDispose(
                    query: string.Format(CultureInfo.InvariantCulture, "SELECT * FROM LSIESG_MegaRAIDProduct WHERE IdentifyingNumber='{0}'", controllerId),
                    sourceObjectsProvider: q => WmiWrapper.ExecuteQuery(q).ToList(),
                    func: mos => GetSinglePropertyValue<string>(mos, "LSIESG_MegaRAIDProduct", "Version")
                );
        }

        private ulong GetControllerCacheSize(string controllerId)
        {
            return FunctionWithDispose(
                    query: string.Format(CultureInfo.InvariantCulture, "SELECT * FROM LSIESG_PhysicalMemory WHERE Tag='{0}'", controllerId),
                    sourceObjectsProvider: q => WmiWrapper.ExecuteQuery(q).ToList(),
                    func: mos => GetSinglePropertyValue<ulong>(mos, "LSIESG_PhysicalMemory", "Capacity")
                );
        }

        private string GetControllerFirmwareVersion(string controllerId)
        {
            return FunctionWithDispose(
                query: string.Format(CultureInfo.InvariantCulture, "SELECT * FROM LSIESG_FirmwarePackageIdentity WHERE SystemName='{0}'", controllerId),
                sourceObjectsProvider: q => WmiWrapper.ExecuteQuery(q).ToList(),
                func: mos => GetSinglePropertyValue<string>(mos, "LSIESG_FirmwarePackageIdentity", "VersionString")
            );
        }

        /// <summary>
        /// Internal enclosures take their name from the command-line tool, their firmware version
        /// from the controller, a fixed chain position and the machine's service tag. External ones
        /// read all of these from the chassis instance. Capacity always comes from the chassis's
        /// drive slots.
        /// </summary>
        private IEnclosure GetEnclosure(ManagementBaseObject enclosureObject, IStorageObject parent, LsiObjectsContainer container)
        {
            var controller = (IController)parent;
            var enclosureId = enclosureObject["OtherIdentifyingInfo"].ToString();
            var chassisTag = enclosureObject["Tag"].ToString();
            var elementName = enclosureObject["ElementName"].ToString();
            
            var enclosureName = controller.IsInternal ? GetInternalEnclosureName(enclosureId) : GetExternalEnclosureName(enclosureObject);
            
            // WARNING: For LSI internal backblane Version is alwasy null
            var firmwareVersion = controller.IsInternal 
                ? controller.FirmwareVersion 
                : enclosureObject["Version"].ToString();
            
            // Workaround for bug ENG-10044
            var chainPositionValue = controller.IsInternal ? InternalControllerPositionInChain : (byte)enclosureObject["PositionInChain"];
            
            // WARNING: For Brimstone appliance service tag is not specified (http://wmi.wutils.com/lsi_software_raid/lsiesg_backplanechassis.htm)
            var serviceTag = controller.IsInternal
                ? GetInternalEnclosureServiceTag()
                : GetExternalEnclosureServiceTag(enclosureObject);

            // Runs two full queries, of all disk extents and of all physical drives, every time an
            // enclosure is built.
            var capacity = GetEnclosureCapacityFromDriveSlots(chassisTag);

            return new Enclosure(this, controller, enclosureId, elementName, serviceTag, capacity, firmwareVersion, chainPositionValue, enclosureName, chassisTag);
        }

        /// <summary>
        /// Uses a separate wrapper on the standard namespace, created on each call with no retry
        /// settings. It reads the computer product's IdentifyingNumber and throws unless exactly
        /// one product instance exists.
        /// </summary>
        private string GetInternalEnclosureServiceTag()
        {
            var wrapper = _wmiWrapperFactory.Create(@"\root\cimv2");
            return FunctionWithDispose(
                query: "SELECT * FROM Win32_ComputerSystemProduct",
                sourceObjectsProvider: q => wrapper.ExecuteQuery(q).ToList(),
                func: mos => GetSinglePropertyValue<string>(mos, "Win32_ComputerSystemProduct", "IdentifyingNumber"));
        }

        /// <summary>
        /// Falls back from ServiceTag to SerialNumber. An empty string is turned into null so
        /// callers only need to check for null.
        /// </summary>
        private static string GetExternalEnclosureServiceTag(ManagementBaseObject enclosureObject)
        {
            var tag = enclosureObject["ServiceTag"] as string;
            if (String.IsNullOrEmpty(tag))
            {
                tag = enclosureObject["SerialNumber"] as string;
                if (String.IsNullOrEmpty(tag))
                {
                    tag = null;
                }
            }

            return tag;
        }

        /// <summary>
        /// Always queries controller 0 and requires exactly one "Product Identification = value"
        /// line, returning null otherwise. The dot in the pattern also takes a trailing carriage
        /// return, and Trim removes it, so "Product Identification = X\r" yields "X".
        /// </summary>
        private static string GetInternalEnclosureName(string enclosureId)
        {
            var result = PercCliHelper.RunPercCliProcess(string.Format(CultureInfo.InvariantCulture, "/c0/e{0} show all", enclosureId));
            var regex = new Regex(@"(?<property>Product Identification)\s*=\s*(?<value>.+)$", RegexOptions.Multiline);

            var matches = regex.Matches(result);

            if (matches.Count != 1) return null;

            return matches[0].Groups["value"].Value.Trim();
        }

        /// <summary>
        /// Model is used only when Name is null or empty. The result is trimmed, and an empty value
        /// becomes null.
        /// </summary>
        private static string GetExternalEnclosureName(ManagementBaseObject enclosureObject)
        {
            var name = enclosureObject["Name"] as string;

            if (string.IsNullOrEmpty(name))
            {
                name = enclosureObject["Model"].ToString();
            }

            return string.IsNullOrEmpty(name) ? null : name.Trim();
        }

        /// <summary>
        /// Sums ConsumableBlocks times BlockSize over the controller's extents. Two extents of 1000
        /// blocks at 512 bytes give 1,024,000. No extents give 0.
        /// </summary>
        private ulong GetEnclosureCapacityFromDiskExtents(string controllerId)
        {
            return FunctionWithDispose(
                query: string.Format(CultureInfo.InvariantCulture, "SELECT * FROM LSIESG_DiskExtent WHERE SystemName='{0}'", controllerId),
                sourceObjectsProvider: q => WmiWrapper.ExecuteQuery(q).ToList(),
                func: mos => mos.Aggregate(0ul, (total, next) => total + ((ulong)next["ConsumableBlocks"] * (ulong)next["BlockSize"])));
        }

        /// <summary>
        /// For each slot of the chassis, the physical drive is found through the connector map and
        /// the capacity of its extent is added. An empty slot adds 0. A drive whose Tag has no
        /// extent entry makes the dictionary indexer throw.
        /// </summary>
        private ulong GetEnclosureCapacityFromDriveSlots(string enclosureTag)
        {
            var diskExtentDictionary = GetDiskExtents();
            var physicalDriveDictionary = GetPhysicalDrives();
            return FunctionWithDispose(
                query: string.Format(CultureInfo.InvariantCulture, "SELECT * FROM LSIESG_DriveSlot WHERE Chassis_Tag='{0}'", enclosureTag),
                sourceObjectsProvider: q => WmiWrapper.ExecuteQuery(q).ToList(),
                func: mos => mos.Select(mo =>
                    {
                        var driveSlot = GetDriveSlot(mo);

                        // The slot's __PATH is turned to forward slashes and upper case to match
                        // the Antecedent keys built in GetPhysicalDrives.
                        string physicalDrvSlotPath = driveSlot.Path.Replace('\\', '/').ToUpper(CultureInfo.InvariantCulture);
                        var physicalDrive = physicalDriveDictionary.ContainsKey(physicalDrvSlotPath) ?
                            physicalDriveDictionary[physicalDrvSlotPath] : new PhysicalDrive { IsPresentInSlot = false };

                        if (!physicalDrive.IsPresentInSlot) { return 0ul; }

                        var diskExtent = diskExtentDictionary[physicalDrive.Tag];
                        return diskExtent.Capacity;
                    })
                    .Aggregate(0ul, (total, next) => total + next));
        }

        /// <summary>
        /// On a controller with enclosures a pool belongs to this enclosure if any of its disk
        /// extents sits in a chassis whose OtherIdentifyingInfo equals the enclosure Id. On other
        /// controllers only the pseudo-enclosure owns pools, so it gets all of them.
        /// </summary>
        private bool IsStoragePoolValid(ManagementBaseObject storagePoolObject, IStorageObject parent)
        {
            var enclosure = (IEnclosure)parent;
            var instanceId = storagePoolObject["InstanceID"].ToString();

            if (enclosure.Controller.HasEnclosures)
            {
                return FunctionWithDispose(
                    query: string.Format(CultureInfo.InvariantCulture, @"SELECT * FROM LSIESG_DiskExtent WHERE StoragePool_InstanceID = '{0}'", instanceId),
                    sourceObjectsProvider: q => WmiWrapper.ExecuteQuery(q).ToList(),
                    func: mos =>
                    {
                        var deviceIds = mos.Select(m => m["DeviceId"].ToString());
                        foreach (var deviceId in deviceIds)
                        {
                            // The chassis tag is built from the controller Id and the part of the
                            // extent's DeviceId before the first underscore. A zero or duplicate
                            // chassis result raises a RaidException, which is logged and counted
                            // as no match, so the loop goes on to the next extent.
                            if (FunctionWithDispose(
                                    query: string.Format(CultureInfo.InvariantCulture, @"SELECT * FROM CIM_Chassis WHERE Tag='{0}'",
                                        ComposeEnclosureTagFromDiskDeviceId(enclosure.Controller.Id, deviceId)),
                                    sourceObjectsProvider: q => WmiWrapper.ExecuteQuery(q).ToList(),
                                    func: cs =>
                                    {
                                        try
                                        {
                                            var csMo = GetSingleInstance(cs, @"CIM_Chassis");
                                            return EqualsOrdinalIgnoreCase(enclosure.Id, csMo["OtherIdentifyingInfo"].ToString());

                                        }
                                        catch (RaidException ex)
                                        {
                                            _logger.Trace(ex.Message);
                                            return false;
                                        }
                                    }
                                ))
                            {
                                return true;
                            }
                        }
                        return false;
                    }
                );
            }

            // Reached only for controllers without enclosures.
            return string.Equals(enclosure.Id, PseudoEnclosureIdentifier, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Free space is RemainingManagedSpace at the moment of the query. The RAID type costs two
        /// more queries per pool.
        /// </summary>
        private IStoragePool GetStoragePool(ManagementBaseObject storagePoolObject, IStorageObject parent)
        {
            var enclosure = (IEnclosure)parent;
            var instanceId = storagePoolObject["InstanceID"].ToString();
            var freeSpace = (ulong)storagePoolObject["RemainingManagedSpace"];
            var elementName = storagePoolObject["ElementName"].ToString();
            var raidType = GetStoragePoolRaidType(instanceId);

            return new StoragePool(this, enclosure, instanceId, elementName, freeSpace, raidType, instanceId);
        }

        /// <summary>
        /// Goes from the pool's capabilities to their storage setting and parses that setting's
        /// ElementName as a RaidType. This is the reverse of GetStorageSettings, which writes the
        /// enum name into its query. An unparseable name gives default(RaidType), and First throws
        /// when either query returns nothing.
        /// </summary>
        private RaidType GetStoragePoolRaidType(string instanceId)
        {
            return FunctionWithDispose(
                query: string.Format(CultureInfo.InvariantCulture, "SELECT * FROM LSIESG_StoragePoolCapabilities WHERE StoragePool_InstanceId='{0}'", instanceId),
                sourceObjectsProvider: q => WmiWrapper.ExecuteQuery(q).ToList(),
                func: cos =>
                {
                    var storageSettingId = cos.First()["StorageSetting_InstanceID"].ToString();

                    return FunctionWithDispose(
                        query: string.Format(CultureInfo.InvariantCulture, @"SELECT * FROM LSIESG_PottedStorageSetting WHERE InstanceId='{0}'", storageSettingId),
                        sourceObjectsProvider: q => WmiWrapper.ExecuteQuery(q).ToList(),
                        func: pss =>
                        {
                            RaidType raidType;
                            return Enum.TryParse(pss.First()["ElementName"].ToString(), out raidType) ? raidType : default(RaidType);
                        }
                    );
                }
            );
        }

        /// <summary>
        /// Refuses when any disk is removed or has failures. It then checks there are enough free
        /// disks for the RAID type, clears them, and calls CreateOrModifyStoragePool with every
        /// free disk's extent, the parent pool of the first free disk, and the potted setting as
        /// goal.
        /// </summary>
        private IStoragePool CreateStoragePool(IEnclosure enclosure, RaidType raidType, ManagementObject storageConfigurationService)
        {
            _logger.Debug("Creating storage pool. Enclosure: {0}. Controller: {1}", enclosure.EnclosureName, enclosure.Controller.Name);

            // Includes empty-slot placeholders, which are marked removed, so a single empty slot
            // makes the next check throw.
            var physicalDisks = enclosure.GetDisks().ToList();

            if (physicalDisks.Any(d => d.IsRemoved))
            {
                throw new RaidException(SafeFormatter.Format(OperatingSystemServiceLocalization.Culture,
                    OperatingSystemServiceLocalization.AbsentDiskOnEnclosure, enclosure.EnclosureName));
            }

            var foreignDisks = physicalDisks.Where(d => d.HasFailures).ToList();
            if (foreignDisks.Any())
            {
                throw new RaidException(SafeFormatter.Format(OperatingSystemServiceLocalization.Culture,
                    OperatingSystemServiceLocalization.ForeignDiskOnEnclosure, String.Join(", ", foreignDisks.Select(d => d.Name)), enclosure.EnclosureName));
            }

            var freeDisks = physicalDisks.Where(d => d.IsFree).ToList();

            // Note: Disk clear can be stopped only if the disk belongs to existing storage pool (MSH-11687) so
            // we had to move looping by freeDisks for stopping clear job till the end of this method

            var controllerStorageSettings = GetControllerStorageSettings(enclosure.Controller, raidType);

            _logger.Debug("Found {0} available disks, the number of required disks is {1}", freeDisks.Count, controllerStorageSettings.ExtentStripeLengthMin);
            // ExtentStripeLengthMin from the controller's setting for this RAID type is the
            // minimum number of free disks needed.
            if (freeDisks.Count < controllerStorageSettings.ExtentStripeLengthMin)
            {
                throw new RaidException(SafeFormatter.Format(OperatingSystemServiceLocalization.Culture,
                    OperatingSystemServiceLocalization.InsufficientlyFreeDiskExtentsError, raidType, controllerStorageSettings.ExtentStripeLengthMin));
            }

            // MSH-11687
            foreach (var d in freeDisks)
            {
                d.Clear();
            }

            // The parent pool comes only from the first free disk's ParentStoragePoolInstanceId,
            // and it is passed as the single entry of InPools.
            var parentStoragePool = GetParentStoragePool(freeDisks.First());
            try
            {
                // The returned extents belong to this method and are disposed in the finally
                // below. GetTargetDiskExtentManagementObjects has already disposed the ones it did
                // not return.
                var diskExtentsMoArray = GetTargetDiskExtentManagementObjects(freeDisks).ToArray();

                try
                {
                    var goalMo = GetStorageSettings(raidType, enclosure.Controller.Id);
                    try
                    {
                        var inParams = storageConfigurationService.GetMethodParameters("CreateOrModifyStoragePool");
                        inParams["Goal"] = goalMo;
                        inParams["InExtents"] = diskExtentsMoArray;
                        inParams["InPools"] = new ManagementObject[] { parentStoragePool };
                        // Size 0 is passed with every free extent supplied.
                        inParams["Size"] = 0;

                        var outParams = InvokeMethod("CreateOrModifyStoragePool", storageConfigurationService, inParams);

                        // Turned into WQL-escaped backslashes the same way as the volume path in
                        // CreateStorageVolume, then looked up by __PATH.
                        var newStoragePoolPath = outParams["Pool"].ToString().Replace("/", @"\\");
                        var newStoragepoolMo = GetManagementObjectFromPath("LSIESG_StoragePool", newStoragePoolPath);

                        return GetStoragePool(newStoragepoolMo, enclosure);
                    }
                    finally
                    {
                        goalMo.Dispose();
                    }
                }
                finally
                {
                    foreach (var mo in diskExtentsMoArray)
                    {
                        mo.Dispose();
                    }
                }
            }
            finally
            {
                parentStoragePool.Dispose();
            }
        }

        /// <summary>
        /// Takes the caller's configuration service and leaves its disposal to the caller. The pool
        /// is chosen among all pools of its controller by InstanceID, ignoring case, and Single
        /// throws unless exactly one matches.
        /// </summary>
        private void DeleteStoragePool(IStoragePool storagePool, ManagementObject storageConfigurationService)
        {
            _logger.Debug("Deleting storage pool. Name: {0}. Enclosure: {1}. Controller: {2}",
                storagePool.Name, storagePool.Enclosure.EnclosureName, storagePool.Enclosure.Controller.Name);

            var spQuery = string.Format(CultureInfo.InvariantCulture,
                    @"SELECT * FROM LSIESG_StoragePool WHERE ComputerSystem_Name='{0}'",
                    storagePool.Enclosure.Controller.Id);

            ActionWithDispose(spQuery,
                q => WmiWrapper.ExecuteQuery(q).ToList(),
                sps =>
                {
                    var sp = sps.Single(spMo => EqualsOrdinalIgnoreCase(spMo["InstanceID"].ToString(), storagePool.InstanceId));
                    var inParams = storageConfigurationService.GetMethodParameters(@"DeleteStoragePool");
                    inParams["Pool"] = sp;
                     
                    InvokeMethod("DeleteStoragePool", storageConfigurationService, inParams);
                }
            );
        }

        /// <summary>
        /// The volume's Name serves as the UniqueId in the Windows storage namespace to find its
        /// disk number. The RAID type is inherited from the parent pool.
        /// </summary>
        private IStorageVolume GetStorageVolume(ManagementBaseObject storageVolumeObject, IStorageObject parent)
        {
            var storagePool = (IStoragePool)parent;
            var name = storageVolumeObject["Name"].ToString();
            // Byte size is blocks times block size, so 2048 blocks of 512 bytes give 1,048,576.
            var capacity = (ulong)storageVolumeObject["ConsumableBlocks"] * (ulong)storageVolumeObject["BlockSize"];
            var healthState = (HealthState)(ushort)storageVolumeObject["HealthState"];
            var deviceId = storageVolumeObject["DeviceId"].ToString();
            var elementName = storageVolumeObject["ElementName"].ToString();
            var diskSystemNumber = GetStorageVolumeDiskSystemNumber(name);

            return new StorageVolume(this, storagePool, name, elementName, diskSystemNumber, storagePool.RaidType, capacity, healthState, deviceId);
        }

        /// <summary>
        /// Makes up to _retryCount attempts, sleeping _retryTimeout after each failure. With a
        /// count of 3 and three failures it sleeps three times and then throws the RaidException at
        /// the end. A count of 0 makes no query and throws at once.
        /// </summary>
        private uint GetStorageVolumeDiskSystemNumber(string storageVolumeId)
        {
            var retryCounter = 0U;
            var wrapper = _wmiWrapperFactory.Create(@"\root\Microsoft\Windows\Storage");
            while (retryCounter < _retryCount)
            {
                try
                {
                    return FunctionWithDispose(
                        query: string.Format(CultureInfo.InvariantCulture, @"SELECT * FROM MSFT_Disk WHERE UniqueId='{0}'", storageVolumeId),
                        sourceObjectsProvider: q => wrapper.ExecuteQuery(q).ToList(),
                        func: mos => GetSinglePropertyValue<uint>(mos, "MSFT_Disk", "Number")
                    );
                }
                catch (Exception ex)
                {
                    _logger.WarnException(ex, "Failed to obtain information about disk with identifier {0}", storageVolumeId);

                    if (retryCounter < _retryCount)
                    {
                        _logger.Debug("Retry limit is not reached yet. Will perform another attempt in {0}", _retryTimeout);
                        Thread.Sleep(_retryTimeout);
                    }
                    else
                    {
                        throw;
                    }

                    retryCounter++;
                }
            }

            throw new RaidException(SafeFormatter.Format(OperatingSystemServiceLocalization.Culture, OperatingSystemServiceLocalization.SystemDiskNotFoundForUniqueId, storageVolumeId));
        }

        /// <summary>
        /// Builds a disk from a physical drive instance by looking up its drive, extent and
        /// firmware data in the container, keyed by the drive's Tag and serial number. A missing
        /// key in those three dictionaries throws. Pool and bus type are optional and stay null
        /// when absent.
        /// </summary>
        private IPhysicalDisk GetPhysicalDiskOnBrimstoneApplianceModel(ManagementBaseObject physicalDriveManagementObject, IStorageObject parent, LsiObjectsContainer objectsContainer)
        {
            var enclosure = (IEnclosure)parent;

            var physicalDrive = GetPhysicalDrive(physicalDriveManagementObject);

            var diskDrive = objectsContainer.DiskDrives[physicalDrive.Tag];
            var diskExtent = objectsContainer.DiskExtents[physicalDrive.Tag];
            var firmwareVersion = objectsContainer.DiskFirmwareVersions[physicalDrive.SerialNumber];

            // A disk counts as free when its extent's parent pool Id equals its own pool Id,
            // ignoring case. An extent with both set to "P1" is free, while "P1" and "P2" means it
            // is already in a pool.
            var isAvailable = EqualsOrdinalIgnoreCase(diskExtent.ParentStoragePoolId, diskExtent.StoragePoolId);

            IStoragePool storagePool = null;
            if (objectsContainer.StoragePools.ContainsKey(diskExtent.StoragePoolId))
            {
                storagePool = objectsContainer.StoragePools[diskExtent.StoragePoolId];
            }

            string busType = null;
            if (objectsContainer.BusTypes.ContainsKey(enclosure.Controller.Id))
            {
                busType = objectsContainer.BusTypes[enclosure.Controller.Id];
            }

            return new PhysicalDisk(this, enclosure, storagePool: storagePool, storageVolume: null,
                deviceName: diskDrive.Name,
                parentStoragePoolInstanceId: diskExtent.ParentStoragePoolId,
                status: diskDrive.Status,
                capacity: diskExtent.Capacity,
                busType: busType,
                vendor: physicalDrive.Vendor,
                productModel: physicalDrive.ProductModel,
                serialNumber: physicalDrive.SerialNumber,
                firmwareVersion: firmwareVersion,
                hasPredictiveFailures: diskDrive.HasPredictiveFailures,
                isFree: isAvailable,
                hasForeign: diskExtent.HasForeign,
                state: diskDrive.State,
                slotNumber: BrimsoteDefaultDriveSlotNumber,
                driveTag: physicalDrive.Tag);
        }

        /// <summary>
        /// Same construction as the pseudo-enclosure factory, but it starts from a drive slot. It
        /// resolves the drive through the connector map and keeps the slot's real number. An empty
        /// slot yields a removed placeholder instead of a lookup.
        /// </summary>
        private IPhysicalDisk GetPhysicalDiskOnGenericApplianceModel(ManagementBaseObject driveSlotManagementObject, IStorageObject parent, LsiObjectsContainer objectsContainer)
        {
            var enclosure = (IEnclosure)parent;
            var driveSlot = GetDriveSlot(driveSlotManagementObject);
            var physicalDriveDictionary = objectsContainer.PhysicalDrives;

            string physicalDrvSlotPath = driveSlot.Path.Replace('\\', '/').ToUpper(CultureInfo.InvariantCulture);
            // A default PhysicalDrive stands in for a slot with no connector entry, so its
            // IsPresentInSlot is false.
            var physicalDrive = physicalDriveDictionary.ContainsKey(physicalDrvSlotPath) ?
                physicalDriveDictionary[physicalDrvSlotPath] : new PhysicalDrive { IsPresentInSlot = false };

            if (!physicalDrive.IsPresentInSlot)
            {
                return GetDiskFromEmptyDriveSlot(enclosure);
            }

            var diskDrive = objectsContainer.DiskDrives[physicalDrive.Tag];
            var diskExtent = objectsContainer.DiskExtents[physicalDrive.Tag];
            var firmwareVersion = objectsContainer.DiskFirmwareVersions[physicalDrive.SerialNumber];

            var isAvailable = EqualsOrdinalIgnoreCase(diskExtent.ParentStoragePoolId, diskExtent.StoragePoolId);

            IStoragePool storagePool = null;
            if (objectsContainer.StoragePools.ContainsKey(diskExtent.StoragePoolId))
            {
                storagePool = objectsContainer.StoragePools[diskExtent.StoragePoolId];
            }

            string busType = null;
            if (objectsContainer.BusTypes.ContainsKey(enclosure.Controller.Id))
            {
                busType = objectsContainer.BusTypes[enclosure.Controller.Id];
            }

            return new PhysicalDisk(this, enclosure, storagePool: storagePool, storageVolume: null,
                deviceName: diskDrive.Name,
                parentStoragePoolInstanceId: diskExtent.ParentStoragePoolId,
                status: diskDrive.Status,
                capacity: diskExtent.Capacity,
                busType: busType,
                vendor: physicalDrive.Vendor,
                productModel: physicalDrive.ProductModel,
                serialNumber: physicalDrive.SerialNumber,
                firmwareVersion: firmwareVersion,
                hasPredictiveFailures: diskDrive.HasPredictiveFailures,
                isFree: isAvailable,
                hasForeign: diskExtent.HasForeign,
                state: diskDrive.State,
                slotNumber: driveSlot.SlotNumber,
                driveTag: physicalDrive.Tag);
        }

        /// <summary>
        /// Number is unboxed as ushort. The path is kept as returned, and callers normalize it
        /// before any lookup.
        /// </summary>
        private static DriveSlot GetDriveSlot(ManagementBaseObject driveSlotManagementObject)
        {
            return new DriveSlot()
            {
                SlotNumber = (ushort)driveSlotManagementObject["Number"],
                Path = driveSlotManagementObject["__PATH"].ToString()
            };
        }

        /// <summary>
        /// IsPresentInSlot is set true here because any drive built from an instance really exists.
        /// Only the default value stands for an empty slot.
        /// </summary>
        private static PhysicalDrive GetPhysicalDrive(ManagementBaseObject physicalDriveManagementObject)
        {
            return new PhysicalDrive()
            {
                ProductModel = physicalDriveManagementObject["Model"].ToString(),
                SerialNumber = physicalDriveManagementObject["SerialNumber"].ToString(),
                Vendor = physicalDriveManagementObject["Manufacturer"].ToString(),
                Tag = physicalDriveManagementObject["Tag"].ToString(),
                IsPresentInSlot = true
            };
        }

        /// <summary>
        /// Placeholder for a missing disk. Status Missing, zero capacity, predictive failures
        /// flagged, not free, slot -1 and IsRemoved make it block pool creation and be skipped by
        /// clear-stop.
        /// </summary>
        private IPhysicalDisk GetDiskFromEmptyDriveSlot(IEnclosure enclosure)
        {
            return new PhysicalDisk(this, enclosure,
                    storagePool: null,
                    storageVolume: null,
                    deviceName: OperatingSystemServiceLocalization.NotAvailable,
                    parentStoragePoolInstanceId: OperatingSystemServiceLocalization.NotAvailable,
                    status: DiskDriveStatus.Missing,
                    capacity: 0,
                    busType: OperatingSystemServiceLocalization.NotAvailable,
                    vendor: OperatingSystemServiceLocalization.NotAvailable,
                    productModel: OperatingSystemServiceLocalization.NotAvailable,
                    serialNumber: OperatingSystemServiceLocalization.NotAvailable,
                    firmwareVersion: OperatingSystemServiceLocalization.NotAvailable,
                    hasPredictiveFailures: true,
                    isFree: false,
                    hasForeign: false,
                    state: HealthState.Unknown,
                    slotNumber: -1,
                    driveTag: OperatingSystemServiceLocalization.NotAvailable,
                    isRemoved: true
                );
        }

        /// <summary>
        /// Reads the ProtocolDescription of the controller's single port controller and throws
        /// unless exactly one exists. It is stored once per GetDisks call under the controller Id.
        /// </summary>
        private string GetDiskBusType(string controllerId)
        {
            return FunctionWithDispose(
                query: string.Format(CultureInfo.InvariantCulture, @"SELECT * FROM LSIESG_PortController WHERE SystemName='{0}'", controllerId),
                sourceObjectsProvider: q => WmiWrapper.ExecuteQuery(q).ToList(),
                func: mos => GetSinglePropertyValue<string>(mos, "LSIESG_PortController", "ProtocolDescription")
            );
        }

        /// <summary>
        /// Returns the controller's disk extents whose Tag equals the Tag of any target disk,
        /// ignoring case. The caller takes ownership of the returned objects and must dispose them.
        /// The rest are disposed here. First throws on an empty list.
        /// </summary>
        private IEnumerable<ManagementObject> GetTargetDiskExtentManagementObjects(IList<IPhysicalDisk> targetDisks)
        {
            var query = string.Format(CultureInfo.InvariantCulture, @"SELECT * FROM LSIESG_DiskExtent WHERE SystemName='{0}'", targetDisks.First().Enclosure.Controller.Id);
            var diskExtents = WmiWrapper.ExecuteQuery(query).ToList();

            IList<ManagementObject> filteredResult = null;
            try
            {
                filteredResult = diskExtents.Where(mo => targetDisks.Any(td => EqualsOrdinalIgnoreCase(mo["Tag"].ToString(), td.Tag))).ToList();
            }
            finally
            {
                if (filteredResult != null)
                {
                    foreach (var unaccompaniedMo in diskExtents.Where(mo => !filteredResult.Contains(mo)))
                    {
                        unaccompaniedMo.Dispose();
                    }
                }
            }
            return filteredResult;
        }

        /// <summary>
        /// The path must already be WQL-escaped, as the callers do. The caller disposes the
        /// returned object.
        /// </summary>
        private ManagementObject GetManagementObjectFromPath(string className, string path)
        {
            return GetSingleManagementObject(string.Format(CultureInfo.InvariantCulture, @"SELECT * FROM {0} WHERE __PATH='{1}'", className, path), className);
        }

        private ManagementObject GetStorageConfigurationService(string controllerId)
        {
            return GetSingleManagementObject(string.Format(CultureInfo.InvariantCulture,
                    @"SELECT * FROM LSIESG_StorageConfigurationService WHERE SystemName='{0}'", controllerId), "LSIESG_StorageConfigurationService");
        }

        private ManagementObject GetParentStoragePool(IPhysicalDisk targetDisk)
        {
            return GetSingleManagementObject(
                    string.Format(CultureInfo.InvariantCulture, @"SELECT * FROM LSIESG_ParentStoragePool WHERE InstanceID='{0}'",
                    targetDisk.ParentStoragePoolInstanceId), "LSIESG_ParentStoragePool");
        }

        private ManagementObject GetStorageSettings(RaidType raidType, string controllerId)
        {
            return GetSingleManagementObject(
                    string.Format(CultureInfo.InvariantCulture,
                    @"SELECT * FROM LSIESG_PottedStorageSetting WHERE ElementName='{0}' AND SystemName='{1}'", raidType, controllerId), "LSIESG_PottedStorageSetting");
        }

        private ManagementObject GetErasureService(string controllerId)
        {
            return GetSingleManagementObject(
                    string.Format(CultureInfo.InvariantCulture, @"SELECT * FROM LSIESG_ErasureService WHERE SystemName='{0}'", controllerId), "LSIESG_ErasureService");
        }

        /// <summary>
        /// On success the caller owns the one returned object. On a zero or duplicate result every
        /// fetched object is disposed before the RaidException is rethrown.
        /// </summary>
        private ManagementObject GetSingleManagementObject(string query, string className)
        {
            var mos = WmiWrapper.ExecuteQuery(query).ToList();

            try
            {
                return GetSingleInstance(mos, className);
            }
            catch (RaidException) // important to dispose mos here
            {
                foreach (var mo in mos)
                {
                    mo.Dispose();
                }
                throw;
            }

        }

        /// <summary>
        /// Used for pools and volumes. PLINQ without AsOrdered can return results in a different
        /// order from the query's, and the factories for different objects run at the same time on
        /// the shared wrapper.
        /// </summary>
        private static IEnumerable<T> GetStorageObjects<T>(string query, IStorageObject parent, Func<string, IList<ManagementObject>> sourceObjectsProvider,
            Func<ManagementObject, IStorageObject, bool> isObjectValid, Func<ManagementObject, IStorageObject, T> objectFactoryMethod) where T : IStorageObject
        {
            // This overload runs the factories in parallel. The result is fully read before
            // FunctionWithDispose disposes the source objects.
            return FunctionWithDispose(query, sourceObjectsProvider, (mos) => mos.Where(m => isObjectValid(m, parent)).AsParallel().Select(m => objectFactoryMethod(m, parent)).ToList());
        }

        /// <param name="container">An container for objects which depend on other operating system - specific objects.</param>
        private static IEnumerable<T> GetStorageObjects<T>(string query, IStorageObject parent, Func<string, IList<ManagementObject>> sourceObjectsProvider,
            Func<ManagementObject, IStorageObject, bool> isObjectValid, Func<ManagementObject, IStorageObject, LsiObjectsContainer, T> objectFactoryMethod, LsiObjectsContainer container = null) where T : IStorageObject
        {
            // Same full read before disposal, but the factories run one at a time.
            return FunctionWithDispose(query, sourceObjectsProvider, (mos) => mos.Where(m => isObjectValid(m, parent)).Select(m => objectFactoryMethod(m, parent, container)).ToList());
        }

        /// <summary>
        /// Disposes every fetched object after func returns or throws. func therefore has to
        /// materialize anything it returns, since a lazy sequence over the objects would be read
        /// after disposal.
        /// </summary>
        private static T FunctionWithDispose<T>(string query, Func<string, IList<ManagementObject>> sourceObjectsProvider, Func<IList<ManagementObject>, T> func)
        {
            var mos = sourceObjectsProvider(query);
            try
            {
                return func(mos);
            }
            finally
            {
                foreach (var mo in mos) mo.Dispose();
            }
        }

        /// <summary>
        /// Same disposal rule as FunctionWithDispose, for callbacks that fill an outside collection
        /// and return nothing.
        /// </summary>
        private static void ActionWithDispose(string query, Func<string, IList<ManagementObject>> sourceObjectsProvider, Action<IList<ManagementObject>> action)
        {
            var mos = sourceObjectsProvider(query);
            try
            {
                action(mos);
            }
            finally
            {
                foreach (var mo in mos) mo.Dispose();
            }
        }

        /// <summary>
        /// Unboxing cast, so T must match the property's boxed type exactly, for example uint for
        /// the disk Number. A null value throws for a value type T.
        /// </summary>
        private static T GetSinglePropertyValue<T>(ICollection<ManagementObject> managementObjects, string className, string propertyName)
        {
            return (T)GetSingleInstance(managementObjects, className)[propertyName];
        }

        private static ManagementBaseObject InvokeMethod(string method, ManagementObject managementObject, ManagementBaseObject invokeParams)
        {
            // A null context with TimeSpan.MaxValue means the call waits with no time limit. Long
            // operations are expected to return a job, which CreateStorageVolume then polls.
            var invokeMethodOptions = new InvokeMethodOptions(null, TimeSpan.MaxValue);

            var outParams = managementObject.InvokeMethod(method, invokeParams, invokeMethodOptions);

            if (outParams == null)
            {
                throw new RaidException(SafeFormatter.Format(OperatingSystemServiceLocalization.Culture, OperatingSystemServiceLocalization.UnknownWmiMethodExecutionError, method));
            }

            var returnValue = (uint)outParams["ReturnValue"];

            // OK or Job Started
            if (returnValue == 0 || returnValue == 4096)
            {
                return outParams;
            }

            // Every other return code becomes a RaidException carrying the method name and the raw
            // code.
            throw new RaidException(SafeFormatter.Format(OperatingSystemServiceLocalization.Culture, OperatingSystemServiceLocalization.WmiMethodExecutionError, method, returnValue));
        }

        /// <summary>
        /// The count checks run before Single so each failure is a RaidException naming the WMI
        /// class, rather than a generic sequence error.
        /// </summary>
        private static ManagementObject GetSingleInstance(ICollection<ManagementObject> objects, string className)
        {
            if (objects.Count > 1)
            {
                throw new RaidException(SafeFormatter.Format(OperatingSystemServiceLocalization.Culture, OperatingSystemServiceLocalization.TooManyInstancesFoundError, className));
            }

            if (!objects.Any())
            {
                throw new RaidException(SafeFormatter.Format(OperatingSystemServiceLocalization.Culture, OperatingSystemServiceLocalization.NoInstanceFoundError, className));
            }

            return objects.Single();
        }

        /// <summary>
        /// Joins the controller Id with the DeviceId text before the first underscore, so
        /// controller "C1" with "5_0" gives "C1_5". A DeviceId without an underscore makes
        /// Substring throw.
        /// </summary>
        private static string ComposeEnclosureTagFromDiskDeviceId(string controllerId, string diskDeviceId)
        {
            var index = diskDeviceId.IndexOf("_", StringComparison.OrdinalIgnoreCase);
            var driveId = diskDeviceId.Substring(0, index);

            return string.Format(CultureInfo.InvariantCulture, "{0}_{1}", controllerId, driveId);
        }

        private static bool EqualsOrdinalIgnoreCase(string objA, string objB)
        {
            return string.Equals(objA, objB, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Value types holding the fields copied out of WMI instances, so they can be used after
        /// the instances are disposed.
        /// </summary>
        private struct DriveSlot
        {
            public ushort SlotNumber { get; set; }
            public string Path { get; set; }
        }
        /// <summary>
        /// The default value, with IsPresentInSlot false, stands for an empty slot in lookups.
        /// </summary>
        private struct PhysicalDrive
        {
            public string ProductModel { get; set; }
            public string SerialNumber { get; set; }
            public string Vendor { get; set; }
            /// <summary>True if there is a drive in the slot and false if the slot is empty. It might happen on brimstone appliance model.</summary>
            public bool IsPresentInSlot { get; set; }
            public string Tag { get; set; }
        }
        private struct DiskDrive
        {
            public bool HasPredictiveFailures { get; set; }
            public string Name { get; set; }
            public HealthState State { get; set; }
            public DiskDriveStatus Status { get; set; }
        }
        private struct DiskExtent
        {
            public string ParentStoragePoolId { get; set; }
            public string StoragePoolId { get; set; }
            public bool HasForeign { get; set; }
            public ulong Capacity { get; set; }
        }
        /// <summary>
        /// Per-call lookup tables shared by the disk factories. Pools are keyed by InstanceId, bus
        /// types by controller Id, extents and disk drives by Tag, physical drives by their
        /// upper-cased connector Antecedent, and firmware versions by the drive's serial number.
        /// </summary>
        private class LsiObjectsContainer
        {
            public LsiObjectsContainer()
            {
                this.StoragePools = new Dictionary<string, IStoragePool>();
                this.BusTypes = new Dictionary<string, string>();
                this.DiskExtents = new Dictionary<string, DiskExtent>();
                this.PhysicalDrives = new Dictionary<string, PhysicalDrive>();
                this.DiskFirmwareVersions = new Dictionary<string, string>();
                this.DiskDrives = new Dictionary<string, DiskDrive>();
            }
            public Dictionary<string, IStoragePool> StoragePools { get; private set; }
            public Dictionary<string, string> BusTypes { get; private set; }
            public Dictionary<string, DiskExtent> DiskExtents { get; private set; }
            public Dictionary<string, PhysicalDrive> PhysicalDrives { get; private set; }
            public Dictionary<string, string> DiskFirmwareVersions { get; private set; }
            public Dictionary<string, DiskDrive> DiskDrives { get; private set; }
        }

        #endregion

        /// <summary>
        /// Reads every disk extent on the system, not just one controller's, keyed by Tag.
        /// HasForeign is true whenever the foreign extents collection reference is non-null.
        /// </summary>
        private Dictionary<string, DiskExtent> GetDiskExtents()
        {
            var diskExtentDictionary = new Dictionary<string, DiskExtent>();
            ActionWithDispose(
                query: string.Format(CultureInfo.InvariantCulture, "SELECT * FROM LSIESG_DiskExtent"),
                sourceObjectsProvider: q => WmiWrapper.ExecuteQuery(q).ToList(),
                action: (mos) =>
                {
                    var diskExtentValues = mos.Select(mo => new KeyValuePair<string, DiskExtent>(
                        mo["Tag"].ToString(),
                        new DiskExtent()
                        {
                            Capacity = (ulong)mo["ConsumableBlocks"] * (ulong)mo["BlockSize"],
                            HasForeign = (mo["ForeignExtentsCollection_InstanceID"] != null),
                            ParentStoragePoolId = mo["ParentStoragePool_InstanceID"].ToString(),
                            StoragePoolId = mo["StoragePool_InstanceID"].ToString()
                        }));
                    diskExtentDictionary.AddRange(diskExtentValues);
                });
            return diskExtentDictionary;
        }

        /// <summary>
        /// Joins two queries. Connectors map an upper-cased Antecedent to a drive path, with
        /// forward slashes turned into backslashes and upper-cased so it matches the drive's own
        /// __PATH key. The result maps each connector straight to its drive.
        /// </summary>
        private Dictionary<string, PhysicalDrive> GetPhysicalDrives()
        {
            var packageInConnectorDictionary = new Dictionary<string, string>();
            ActionWithDispose(
                query: string.Format(CultureInfo.InvariantCulture, "SELECT * FROM LSIESG_PackageInConnector"),
                sourceObjectsProvider: q => WmiWrapper.ExecuteQuery(q).ToList(),
                action: (mos) =>
                {
                    packageInConnectorDictionary.AddRange(mos.Select(mo =>
                        new KeyValuePair<string, string>(mo["Antecedent"].ToString().ToUpper(CultureInfo.InvariantCulture),
                            mo["Dependent"].ToString().Replace(@"/", @"\").ToUpper(CultureInfo.InvariantCulture))
                        ));
                });

            var physicalDriveDictionary = new Dictionary<string, PhysicalDrive>();
            ActionWithDispose(
               query: string.Format(CultureInfo.InvariantCulture, "SELECT * FROM LSIESG_PhysicalDrive"),
               sourceObjectsProvider: q => WmiWrapper.ExecuteQuery(q).ToList(),
               action: (mos) =>
               {
                   physicalDriveDictionary.AddRange(mos.Select(mo =>
                       new KeyValuePair<string, PhysicalDrive>(mo["__PATH"].ToString().ToUpper(CultureInfo.InvariantCulture), GetPhysicalDrive(mo))));
               });

            var physicalDriveDictionaryWithAssociativeArray = new Dictionary<string, PhysicalDrive>();
            foreach (var pair in packageInConnectorDictionary)
            {
                // The indexer throws if a connector names a drive path that the physical drive
                // query did not return.
                physicalDriveDictionaryWithAssociativeArray.Add(pair.Key, physicalDriveDictionary[pair.Value]);
            }
            return physicalDriveDictionaryWithAssociativeArray;
        }

        /// <summary>
        /// Keyed by IdentifyingNumber, which the disk factories look up with a drive's serial
        /// number.
        /// </summary>
        private Dictionary<string, string> GetDiskFirmwareVersions()
        {
            var result = new Dictionary<string, string>();
            ActionWithDispose(
                query: string.Format(CultureInfo.InvariantCulture, "SELECT * FROM LSIESG_DiskDriveProduct"),
                sourceObjectsProvider: q => WmiWrapper.ExecuteQuery(q).ToList(),
                action: (mos) =>
                {
                    result.AddRange(mos.Select(mo => new KeyValuePair<string, string>(
                        mo["IdentifyingNumber"].ToString(),
                        mo["Version"].ToString())));
                });
            return result;
        }

        /// <summary>
        /// A non-zero PredictiveFailureCount sets the flag. A null HealthState is reported as
        /// NonRecoverableError rather than Unknown.
        /// </summary>
        private Dictionary<string, DiskDrive> GetDiskDrives()
        {
            var result = new Dictionary<string, DiskDrive>();
            ActionWithDispose(
                query: string.Format(CultureInfo.InvariantCulture, "SELECT * FROM LSIESG_DiskDrive"),
                sourceObjectsProvider: (q) => WmiWrapper.ExecuteQuery(q).ToList(),
                action: (mos) => result.AddRange(mos.Select(mo =>
                    new KeyValuePair<string, DiskDrive>(
                         mo["Tag"].ToString(),
                         new DiskDrive()
                         {
                             HasPredictiveFailures = (uint)mo["PredictiveFailureCount"] != 0u,
                             Name = mo["ElementName"].ToString(),
                             Status = (DiskDriveStatus)(ushort)mo["DiskStatus"],
                             State = (mo["HealthState"] != null) ? (HealthState)(ushort)mo["HealthState"] : HealthState.NonRecoverableError
                         })
                    ))
            );
            return result;
        }
    }
}
