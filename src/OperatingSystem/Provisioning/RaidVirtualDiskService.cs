/*
 * Manages RAID-backed virtual disks and the XML provisioning configuration that records which
 * storage volumes act as repository, VM reserve, backup or RASR volumes. Disk operations first
 * resolve a controller and enclosure through the storage objects provider, then work on the
 * matching OS disk through the Msft provider. Space and RAID-type queries weigh free physical
 * disks against each RAID type's controller storage settings and against free space in existing
 * pools. The configuration is kept as a hidden XML file in the root of every RAID-bus partition;
 * reading and writing first give every online partition without a non-\\ access path a temporary
 * GUID folder, and remove those folders afterwards. Reading falls back from metadata-listed roots,
 * to a metadata refresh, to mounting RAID partitions one by one, and finally to a legacy SRM file
 * plus volume-name prefixes, after which the result is written back and the SRM file deleted.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using System.Xml.Serialization;
using Replay.Common.Contracts.CollectionAlgorithms;
using Replay.Common.Contracts.OperatingSystem.Provisioning;
using Replay.Common.Contracts.OperatingSystem.Provisioning.Metadata;
using Replay.Common.Contracts.OperatingSystem.Provisioning.ProvisioningConfiguration;
using Replay.Common.Contracts.OperatingSystem.Provisioning.RaidObjects;
using Replay.Common.Contracts.Storage;
using Replay.Common.Implementation.OperatingSystem.Provisioning.ProvisioningConfiguration;
using Replay.Localization.Base.Contracts;
using Replay.Logging;

namespace Replay.Common.Implementation.OperatingSystem.Provisioning
{
    /// <summary>
    /// Both providers are fetched once in the constructor. The configuration file on disk is the
    /// only shared concern, and it is guarded by an instance lock, so two instances of this class
    /// do not exclude each other.
    /// </summary>
    public class RaidVirtualDiskService : IRaidVirtualDiskService
    {
        /// <summary>
        /// These three names are matched case-insensitively by IsWellKnownLegacyVolumeName;
        /// RECOVERY is also used to skip partitions when scanning unmounted volumes for the
        /// configuration.
        /// </summary>
        private const string LegacyOperatingSystemVolumeName = "OS";
        private const string LegacyRecoveryVolumeName = "RECOVERY";
        private const string LegacyWindowsVolumeName = "Windows";

        /// <summary>
        /// Matched case-insensitively against the start of storage volume names when building
        /// repository entries from existing volumes; only the first prefix is used when searching
        /// root folders for a mount point name.
        /// </summary>
        public static readonly string[] OldRepositoryDiskPrefixes = { "DL_REP", "Repository" };
        /// <summary>
        /// Volumes whose names start with any of these prefixes become VirtualReservedVolumes
        /// entries when the configuration is rebuilt from existing volumes.
        /// </summary>
        public static readonly string[] OldVmDiskPrefixes = { "DL_VMRSRV", "DL_SVM", "Standby_VM" };
        /// <summary>
        /// Holds the repository prefixes followed by the VM prefixes, in that order.
        /// </summary>
        public static readonly string[] OldVirtualDiskPrefixes = OldRepositoryDiskPrefixes.Concat(OldVmDiskPrefixes).ToArray();
        
        /// <summary>
        /// A storage volume with exactly this name (case-insensitive) on an internal controller is
        /// recorded as a RASR volume.
        /// </summary>
        private const string RasrDiskName = "RASRdisk";
        /// <summary>
        /// {0} is filled with a folder name found on a disk root, or with the storage volume name,
        /// to form a repository mount point.
        /// </summary>
        private const string OldMountPointTemplate = @"C:\DLdisks\{0}";
        /// <summary>
        /// Appended to the SYSTEMDRIVE value to build the legacy folder from which the SRM file is
        /// also deleted.
        /// </summary>
        private const string TorritixPowerVaultFolderName = @"Torritix\PowerVault\Appliances\DL";
        private const string SystemDriveVariableName = "SYSTEMDRIVE";

        /// <summary>
        /// Written to, and searched for in, the root of every RAID-bus partition.
        /// </summary>
        private const string ProvisioningConfigurationFileName = "ApplianceProvisioningConfiguration.xml";
        /// <summary>
        /// Legacy file read only when no provisioning configuration is found, and deleted once its
        /// contents have been migrated.
        /// </summary>
        private const string SrmConfigurationFile = "TorritixDL_CurrentStorageConfiguration.xml";

        /// <summary>
        /// A storage volume with exactly this name (case-insensitive) on an internal controller is
        /// recorded as a backup volume.
        /// </summary>
        private const string WindowsBackupDiskName = "WinBackups";

        /// <summary>
        /// Number of in-use disks an internal controller may hold before its free disks are treated
        /// as an invalid configuration in GetAvailableDisks.
        /// </summary>
        private const int Appliance4X00FamilySystemDisksCount = 2;

        private readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        /// <summary>
        /// Held while the configuration file is deserialized and while it is truncated and
        /// rewritten, so a reader in this instance never sees a half-written file.
        /// </summary>
        private readonly object _configurationLock = new object();
        private readonly IStorageObjectsProvider _storageObjectsProvider;
        private readonly IMsftStorageObjectsProvider _msftStorageObjectsProvider;
        private readonly IApplianceMetadataService _applianceMetadataService;

        /// <summary>
        /// XmlSerializer construction is costly, so one static instance for the configuration type
        /// is shared by every read and write.
        /// </summary>
        private static readonly XmlSerializer ConfigurationSerializer = new XmlSerializer(typeof(ProvisioningVolumesConfiguration));

        public RaidVirtualDiskService(IStorageObjectsProviderFactory storageObjectsProviderFactory, 
            IApplianceMetadataService applianceMetadataService)
        {
            _applianceMetadataService = applianceMetadataService;
            // The first provider returns RAID-level objects (controllers, enclosures, storage
            // volumes); the second returns OS-level disks and partitions.
            _storageObjectsProvider = storageObjectsProviderFactory.GetStorageObjectsProvider();
            _msftStorageObjectsProvider = storageObjectsProviderFactory.GetMsftStorageObjectsProvider();
        }

        /// <summary>
        /// Creates a RAID storage volume, then partitions, onlines and formats the OS disk that
        /// backs it, and returns that OS disk number. Failure to find the controller, enclosure or
        /// OS disk throws RaidException.
        /// </summary>
        public uint CreateVirtualDisk(VirtualDiskCreationParameters parameters)
        {
            try
            {
                // A Raw request is turned into GPT because a partition is created on the disk
                // below; any other style passes through unchanged.
                PartitionStyle partitionStyle = parameters.PartitionStyle == PartitionStyle.Raw
                    ? PartitionStyle.Gpt
                    : parameters.PartitionStyle;

                this._logger.Info("Creating virtual disk:\n\tController ID: {0}\n\tEnclosure ID: {1}\n\tRaid type: {2}\n\tDisk size: {3}\n\tPartition style: {4}",
                    parameters.ControllerId, parameters.EnclosureId,
                    parameters.RaidType, parameters.DiskSize, partitionStyle);

                // Automount stays off while the new disk is set up; the finally block sets it to
                // Enabled afterwards even when a step throws, whatever its earlier state was.
                DiskAutoMountUtil.SetAutoMountState(DiskAutoMountState.Disabled);

                IController controller = this._storageObjectsProvider.GetController(parameters.ControllerId);
                if (controller == null)
                {
                    throw new RaidException(SafeFormatter.Format(OperatingSystemServiceLocalization.Culture,
                        OperatingSystemServiceLocalization.ControllerWithIdNotFoundError,
                        parameters.ControllerId));
                }

                IEnclosure enclosure = controller.GetEnclosure(parameters.EnclosureId);
                if (enclosure == null)
                {
                    throw new RaidException(SafeFormatter.Format(OperatingSystemServiceLocalization.Culture,
                        OperatingSystemServiceLocalization.EnclosureWithIdNotFoundError,
                        parameters.EnclosureId));
                }
                
                IStorageVolume createdVolume = enclosure.CreateStorageVolume(parameters.DiskName,
                    parameters.DiskSize, parameters.RaidType);
                
                // The storage volume reports the OS disk number it surfaces as; the lookup throws
                // RaidException when the OS has no disk with that number.
                IMsftDisk msftDisk = this.FindDiskByDiskNumber(createdVolume.DiskSystemNumber);
                
                // The partition uses the resolved style, and the active flag comes from the
                // caller's parameters.
                IMsftPartition createdPartition = msftDisk.CreatePartition(
                    true,
                    partitionStyle,
                    0,
                    true,
                    parameters.MakePartitionActive);

                createdPartition.BringOnline();

                // The new volume is formatted with the requested disk name passed in.
                createdPartition.GetVolume().Format(parameters.DiskName);

                return msftDisk.DiskNumber;
            }
            finally
            {
                DiskAutoMountUtil.SetAutoMountState(DiskAutoMountState.Enabled);
            }
        }
        
        /// <summary>
        /// Checks that both identifiers are non-empty, resolves the controller and enclosure, and
        /// hands off to the enclosure overload; each failed step throws RaidException.
        /// </summary>
        public ulong GetAvailableUnallocatedSpace(string controllerId, string enclosureId, RaidType raidType)
        {
            if (String.IsNullOrEmpty(controllerId) || String.IsNullOrEmpty(enclosureId))
            {
                this._logger.Warn(@"Controller identifier ({0}) or/and enclosure identifier ({1}) are not specified",
                    controllerId, enclosureId);
                throw new RaidException(OperatingSystemServiceLocalization.ControllerOrEnclosureNotSpecified);
            }

            var controller = this._storageObjectsProvider.GetController(controllerId);
            if (controller == null)
            {
                throw new RaidException(SafeFormatter.Format(OperatingSystemServiceLocalization.Culture,
                    OperatingSystemServiceLocalization.ControllerWithIdNotFoundError, controllerId));
            }

            var enclosure = controller.GetEnclosure(enclosureId);
            if (enclosure == null)
            {
                throw new RaidException(SafeFormatter.Format(OperatingSystemServiceLocalization.Culture,
                    OperatingSystemServiceLocalization.EnclosureWithIdNotFoundError, enclosureId));
            }

            return this.GetAvailableUnallocatedSpace(enclosure, raidType);
        }

        /// <summary>
        /// Returns the larger of two figures: usable capacity on free disks, and the largest
        /// FreeSpace of any existing pool with the same RAID type. Example: 4 free 2 TB disks,
        /// redundancy 1 and minimum stripe 3 give 6 TB; pools of that type with 1 TB and 8 TB free
        /// make the result 8 TB.
        /// </summary>
        public ulong GetAvailableUnallocatedSpace(IEnclosure enclosure, RaidType raidType)
        {
            ulong unusedDisksSpace = 0;
            // Throws RaidException when the enclosure mixes in-use and free disks in a way
            // GetAvailableDisks rejects, so no space is reported in that case.
            IList<IPhysicalDisk> freeDisks = GetAvailableDisks(enclosure);

            ControllerStorageSettings storageSettings = enclosure.Controller.GetControllerStorageSettings(raidType);
            if (storageSettings == null)
            {
                this._logger.Warn("{0} storage settings cannot be found on enclosure {1}", raidType, enclosure.EnclosureName);
                throw new RaidException(SafeFormatter.Format(OperatingSystemServiceLocalization.Culture,
                    OperatingSystemServiceLocalization.NoStorageSettingsForRaidTypeOnEnclosure,
                    raidType.ToLocalizedString(), enclosure.EnclosureName));
            }

            // Free disks count only when there are enough of them to build the minimum stripe for
            // this RAID type; otherwise their contribution stays 0.
            if (freeDisks.Count >= storageSettings.ExtentStripeLengthMin)
            {
                unusedDisksSpace = GetAvailableSpaceOnFreeDisks(storageSettings.RedundancyDiskCount, freeDisks);
            }

            ulong unsupportedRaidTypesSpace = 0;
            List<ulong> freeSpaces = enclosure.GetStoragePools()
                .Where(sp => sp.RaidType == raidType)
                .Select(sp => sp.FreeSpace)
                .ToList();

            // With no pools of this RAID type, Max would throw on an empty list, so the pool
            // figure stays 0.
            if (freeSpaces.Any())
            {
                unsupportedRaidTypesSpace = freeSpaces.Max();
            }

            // On a tie the free-disk figure is returned.
            if (unsupportedRaidTypesSpace <= unusedDisksSpace)
            {
                return unusedDisksSpace;
            }

            return unsupportedRaidTypesSpace;
        }

        /// <summary>
        /// Validates the identifiers and resolves the enclosure like GetAvailableUnallocatedSpace,
        /// logging a warning before each thrown RaidException.
        /// </summary>
        public RaidTypeCollection GetAvailableRaidTypesForController(string controllerId, string enclosureId)
        {
            if (String.IsNullOrEmpty(controllerId) || String.IsNullOrEmpty(enclosureId))
            {
                this._logger.Warn(@"Controller identifier ({0}) or/and enclosure identifier ({1}) are not specified",
                    controllerId, enclosureId);
                throw new RaidException(OperatingSystemServiceLocalization.ControllerOrEnclosureNotSpecified);
            }

            IController controller = this._storageObjectsProvider.GetController(controllerId);
            if (controller == null)
            {
                this._logger.Warn("Controller with identifier {0} was not found", controllerId);
                throw new RaidException(SafeFormatter.Format(OperatingSystemServiceLocalization.Culture,
                    OperatingSystemServiceLocalization.ControllerWithIdNotFoundError, controllerId));
            }

            IEnclosure enclosure = controller.GetEnclosure(enclosureId);
            if (enclosure == null)
            {
                this._logger.Warn("Enclosure with identifier {0} was not found", enclosureId);
                throw new RaidException(SafeFormatter.Format(OperatingSystemServiceLocalization.Culture,
                    OperatingSystemServiceLocalization.EnclosureWithIdNotFoundError, enclosureId));
            }

            return GetAvailableRaidTypesForEnclosure(enclosure);
        }

        /// <summary>
        /// The result lists the RAID types buildable from free disks, in enum declaration order,
        /// followed by the types of existing pools not already listed. Raw and Unknown never
        /// appear.
        /// </summary>
        public RaidTypeCollection GetAvailableRaidTypesForEnclosure(IEnclosure enclosure)
        {
            var availableRaidTypes = new RaidTypeCollection();
            // GetFreeDisks is used here rather than GetAvailableDisks, so no check of in-use disks
            // is made when listing types.
            var freeDisks = enclosure.GetFreeDisks().ToList();

            // When no free disks exist, only the RAID types of existing pools can be returned.
            if (freeDisks.Count > 0)
            {
                // Return any supported RAID types
                foreach (string raidTypeName in Enum.GetNames(typeof(RaidType)))
                {
                    RaidType raidType;
                    // Every name comes from the enum itself, so each parse succeeds.
                    if (Enum.TryParse(raidTypeName, out raidType))
                    {
                        // Raw and RAID_Unknown is obviously not applicable to the configuration
                        if (raidType != RaidType.Raw && raidType != RaidType.Unknown)
                        {
                            var storageSettings = enclosure.Controller.GetControllerStorageSettings(raidType);
                            // A missing settings entry for any one RAID type throws and aborts the
                            // whole listing, even if other types would qualify.
                            if (storageSettings == null)
                            {
                                this._logger.Warn("{0} storage settings cannot be found on enclosure {1}", raidType,
                                    enclosure.EnclosureName);
                                throw new RaidException(SafeFormatter.Format(
                                    OperatingSystemServiceLocalization.Culture,
                                    OperatingSystemServiceLocalization.NoStorageSettingsForRaidTypeOnEnclosure,
                                    raidType.ToLocalizedString(), enclosure.EnclosureName));
                            }

                            // Example: with 3 free disks, a type whose ExtentStripeLengthMin is 4
                            // is left out, while one needing 2 is added.
                            if (freeDisks.Count >= storageSettings.ExtentStripeLengthMin)
                            {
                                availableRaidTypes.Add(raidType);
                            }
                        }
                    }
                }
            }

            // Try to find any unsupported RAID types in existing storage pools
            // If there is any existing storage pool which is has a raid type
            // which is not supported on this enclosure, then this style of RAID
            // is considered as available
            var unsupportedRaids = new Collection<RaidType>();
            foreach (IStoragePool storagePool in enclosure.GetStoragePools())
            {
                RaidType raidType = storagePool.RaidType;
                // Each pool type is added once, and only if the free-disk pass did not already
                // list it.
                if (!unsupportedRaids.Contains(raidType) && !availableRaidTypes.Contains(raidType))
                {
                    if (raidType != RaidType.Raw && raidType != RaidType.Unknown)
                    {
                        unsupportedRaids.Add(raidType);
                    }
                }
            }

            availableRaidTypes.AddRange(unsupportedRaids);

            return availableRaidTypes;
        }

        /// <summary>
        /// Throws RaidException when the enclosure has any removed disk or any disk reporting
        /// failures; returns normally otherwise.
        /// </summary>
        public void VerifyEnclosureDisksHealth(string controllerId, string enclosureId)
        {
            if (String.IsNullOrEmpty(controllerId) || String.IsNullOrEmpty(enclosureId))
            {
                this._logger.Warn(@"Controller identifier ({0}) or/and enclosure identifier ({1}) are not specified",
                    controllerId, enclosureId);
                throw new RaidException(OperatingSystemServiceLocalization.ControllerOrEnclosureNotSpecified);
            }

            // Unlike the other methods, the controller is matched here by a case-insensitive
            // comparison across all controllers; SingleOrDefault throws InvalidOperationException
            // if two controllers share the identifier.
            IController controller = this._storageObjectsProvider.GetControllers().SingleOrDefault(c => String.Equals(c.Id, controllerId, StringComparison.OrdinalIgnoreCase));
            if (controller == null)
            {
                throw new RaidException(SafeFormatter.Format(OperatingSystemServiceLocalization.Culture,
                    OperatingSystemServiceLocalization.ControllerWithIdNotFoundError, controllerId));
            }

            IEnclosure enclosure = controller.GetEnclosure(enclosureId);
            if (enclosure == null)
            {
                throw new RaidException(SafeFormatter.Format(OperatingSystemServiceLocalization.Culture,
                    OperatingSystemServiceLocalization.EnclosureWithIdNotFoundError, enclosureId));
            }

            List<IPhysicalDisk> allDisks = enclosure.GetDisks().ToList();

            // Removed disks are checked first, so an enclosure with both removed and failing disks
            // reports only the removed case.
            if (allDisks.Any(d => d.IsRemoved))
            {
                throw new RaidException(SafeFormatter.Format(OperatingSystemServiceLocalization.Culture,
                    OperatingSystemServiceLocalization.AbsentDiskOnEnclosure, enclosure.EnclosureName));
            }

            // All disks with failures are named together in one message, joined by commas.
            List<IPhysicalDisk> foreignDisks = allDisks.Where(d => d.HasFailures).ToList();

            if (foreignDisks.Any())
            {
                throw new RaidException(SafeFormatter.Format(OperatingSystemServiceLocalization.Culture,
                    OperatingSystemServiceLocalization.ForeignDiskOnEnclosure,
                    String.Join(", ", foreignDisks.Select(d => d.Name)), enclosure.EnclosureName));
            }
        }
        
        public ProvisioningVolumesConfiguration ReadProvisioningConfiguration()
        {
            // Every partition without a drive letter or folder path is mounted first, so the metadata lookups
            // can see it. The finally block removes these paths even when reading throws.
            IDictionary<IMsftPartition, string> partitionWithAssignedAccessPaths = this.AssignAccessPathToAllPartitions();

            try
            {
                // These roots come from cached metadata, limited to RAID-bus disks, and may be
                // stale; hence the refresh and second attempt below.
                List<string> fixedDiskRoots = this.GetFixedDiskRoots(useMetadata: true).ToList();
                ProvisioningVolumesConfiguration provisioningVolumesConfiguration =
                    this.FindAndDeserializeProvisioningConfiguration(fixedDiskRoots);

                if (provisioningVolumesConfiguration == null)
                {
                    this._logger.Debug(@"Provisioning configuration was not found. Trying to refresh metadata and try again");
                    // Refreshing the metadata can expose partitions the first lookup did not list.
                    this._applianceMetadataService.ForceMsftDisksUpdate();
                
                    fixedDiskRoots = this.GetFixedDiskRoots(useMetadata: true).ToList();
                    provisioningVolumesConfiguration = this.FindAndDeserializeProvisioningConfiguration(fixedDiskRoots);
                }

                if (provisioningVolumesConfiguration == null)
                {
                    // Last search before the legacy path: each RAID partition is mounted in turn
                    // and searched.
                    provisioningVolumesConfiguration = this.TryFindProvisioningConfigurationOnUnmountedVolumes();
                }

                if (provisioningVolumesConfiguration == null)
                {
                    /* Data is corrupted or provisioning configuration file was not found - move on to Legacy SRM configuration */
                    this._logger.Debug(@"The provisioning configuration file not found. Read the SRM configuration.");

                    // Every storage volume of every controller is collected once and shared by the
                    // SRM reader and the prefix-based population.
                    var existingStorageVolumes = this._storageObjectsProvider.GetControllers()
                        .SelectMany(c => c.GetStorageVolumes()).ToList();

                    // Returns a configuration even when no SRM file exists; it may then hold only
                    // backup and RASR volumes.
                    provisioningVolumesConfiguration = this.ReadSrmConfiguration(existingStorageVolumes);

                    // Support for the upgradation path of pre-FTBU to FTBU.
                    PopulateConfigurationWithVolumesCreatedByOldFtbu(provisioningVolumesConfiguration,
                        existingStorageVolumes);

                    // Writing back means the next read finds the file directly.
                    // UpdateProvisioningConfiguration mounts partitions again, but the ones
                    // mounted above already have a folder path and are skipped there.
                    this.UpdateProvisioningConfiguration(provisioningVolumesConfiguration);
                    // Runs only after the write returns, so the legacy file is kept if writing
                    // throws.
                    this.CleanSrmConfiguration();
                }

                // Volumes whose device IDs are absent from this metadata are dropped from the
                // returned configuration below.
                StorageVolumeSummaryCollection knownStorageVolumes = this._applianceMetadataService.GetAllStorageVolumesSummary();

                // Exclude all the volumes from the configuration that is not known to the volumes metadata
                // This is the case when administrator removes a volume 
                var configuration = new ProvisioningVolumesConfiguration();

                // Device IDs are compared case-insensitively. Example: a repository entry whose
                // DeviceId has no match among the known volumes is left out, while the file on
                // disk still lists it.
                configuration.BackupVolumes.AddRange(provisioningVolumesConfiguration.BackupVolumes
                    .Where(bv => knownStorageVolumes.Any(sv => String.Equals(sv.DeviceId, bv.DeviceId, StringComparison.OrdinalIgnoreCase))));
                    
                configuration.RasrVolumes.AddRange(provisioningVolumesConfiguration.RasrVolumes
                    .Where(rv => knownStorageVolumes.Any(sv => String.Equals(sv.DeviceId, rv.DeviceId, StringComparison.OrdinalIgnoreCase))));

                configuration.RepositoryVolumes.AddRange(provisioningVolumesConfiguration.RepositoryVolumes
                    .Where(rv => knownStorageVolumes.Any(sv => String.Equals(sv.DeviceId, rv.DeviceId, StringComparison.OrdinalIgnoreCase))));

                configuration.VirtualReservedVolumes.AddRange(provisioningVolumesConfiguration.VirtualReservedVolumes
                    .Where(vrv => knownStorageVolumes.Any(sv => String.Equals(sv.DeviceId, vrv.DeviceId, StringComparison.OrdinalIgnoreCase))));

                return configuration;
            }
            finally
            {
                // Each temporary folder is unmounted and then deleted recursively; a failure is
                // logged per partition so the remaining folders are still cleaned.
                foreach (KeyValuePair<IMsftPartition, string> partitionWithAssignedAccessPathKVP in partitionWithAssignedAccessPaths)
                {
                    IMsftPartition partitionWithAssignedAccessPath = partitionWithAssignedAccessPathKVP.Key;
                    string assignedAccessPath = partitionWithAssignedAccessPathKVP.Value;

                    try
                    {
                        this._logger.Debug("Removing the access path '{0}'", assignedAccessPath);
                        partitionWithAssignedAccessPath.RemoveAccessPath(assignedAccessPath);
                        Directory.Delete(assignedAccessPath, true);
                    }
                    catch (Exception e)
                    {
                        this._logger.WarnException(e, "Error during removing the access path '{0}'", assignedAccessPath);
                    }
                }
            }
        }

        /// <summary>
        /// Searches RAID-bus partitions that have a volume and are not labelled RECOVERY, stopping
        /// at the first one whose root holds a readable configuration. Returns null when none does.
        /// </summary>
        private ProvisioningVolumesConfiguration TryFindProvisioningConfigurationOnUnmountedVolumes()
        {
            ProvisioningVolumesConfiguration provisioningVolumesConfiguration = null;

            IEnumerable<IMsftPartition> relevantPartitions =
                this._msftStorageObjectsProvider.GetAllOnlinePartitions()
                .Where(partition =>
                    {
                        IMsftVolume msftVolume = partition.GetVolume();
                        if (msftVolume == null)
                        {
                            return false;
                        }

                        bool belongsToInternalVolume = partition.Disk.BusType ==
                                                       DiskBusType.Raid;

                        bool isRecoveryVolume =
                            String.Equals(msftVolume.FileSystemLabel, LegacyRecoveryVolumeName, StringComparison.OrdinalIgnoreCase);

                        return belongsToInternalVolume && !isRecoveryVolume;
                    });

            // Temporary folders are created in the system drive root, for example C:\ when the
            // system directory is under C:.
            string pathRoot = Path.GetPathRoot(Environment.SystemDirectory);
            foreach (IMsftPartition partition in relevantPartitions)
            {
                // Firstly, mounts all partitions on accessible disk to arbitrary directories and search for
                // configuration files. Not efficient but safe way.
                string mountPoint = Path.Combine(pathRoot, Guid.NewGuid().ToString());

                // A folder mount point must be an existing directory before the partition can be
                // attached to it.
                Directory.CreateDirectory(mountPoint);

                try
                {
                    partition.AddAccessPath(mountPoint);
                    // A file that fails to deserialize is logged and yields null, so the loop goes
                    // on to the next partition.
                    provisioningVolumesConfiguration =
                        this.FindAndDeserializeProvisioningConfiguration(new[] { mountPoint });

                    if (provisioningVolumesConfiguration != null)
                    {
                        this._logger.Debug(
                            "Find provisioning configuration on the partition #{0}, disk #{1}",
                            partition.PartitionNumber, partition.Disk.DiskNumber);
                        break;
                    }
                }
                finally
                {
                    // Runs for every partition, including the one where the search breaks out, so
                    // no temporary mount outlives the loop.
                    partition.RemoveAccessPath(mountPoint);

                    if (Directory.Exists(mountPoint))
                    {
                        Directory.Delete(mountPoint);
                    }
                }
            }

            return provisioningVolumesConfiguration;
        }

        /// <summary>
        /// Builds a configuration from the first root, as reported by the OS, that holds a readable
        /// SRM file, then adds backup and RASR volumes found by name whether or not a file was
        /// read.
        /// </summary>
        private ProvisioningVolumesConfiguration ReadSrmConfiguration(IEnumerable<IStorageVolume> existingStorageVolumes)
        {
            var configuration = new ProvisioningVolumesConfiguration();

            // The OS is asked directly here rather than the metadata service.
            IEnumerable<string> volumeRoots = GetFixedDiskRoots(useMetadata: false);

            foreach (string volumeRoot in volumeRoots)
            {
                string srmSettingsFile = Path.Combine(volumeRoot, SrmConfigurationFile);

                if (File.Exists(srmSettingsFile))
                {
                    try
                    {
                        // Volumes parsed before a failure in this file stay in the configuration,
                        // and the next root is then tried.
                        ReadSrmConfigurationFile(srmSettingsFile, configuration);
                        break;
                    }
                    catch (Exception e)
                    {
                        this._logger.WarnException(e, "Unable to read SRM configuration from the file '{0}'", srmSettingsFile);
                    }
                }
            }
            
            FindBackupAndRasrVolumes(configuration, existingStorageVolumes);

            return configuration;
        }

        /// <summary>
        /// Populates the configuration using volumes existing on the box exclusively. This will only be used in the case
        /// of upgradation from pre-FTBU to FTBU.
        /// </summary>
        /// <param name="provisioningVolumesConfiguration">The configuration to populate.</param>
        /// <param name="existingStorageVolumes">The storage volumes existing on the box.</param>
        private void PopulateConfigurationWithVolumesCreatedByOldFtbu(
            ProvisioningVolumesConfiguration provisioningVolumesConfiguration,
            ICollection<IStorageVolume> existingStorageVolumes)
        {
            // Existing volumes are added only if no entry with the same StorageVolumeName
            // (ordinal, case-sensitive) exists, so SRM entries take precedence over prefix
            // matches.
            foreach (IStorageVolume storageVolume in existingStorageVolumes.Where(
                sv => OldRepositoryDiskPrefixes.Any(prefix => sv.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))))
            {
                var volume = new ProvisioningVolume
                {
                    ControllerId = storageVolume.StoragePool.Enclosure.Controller.Id,
                    DeviceId = storageVolume.DeviceId,
                    MountPoint = this.GetStorageVolumeMountPoint(storageVolume, isRepositoryMountPoint: true),
                    StorageVolumeId = storageVolume.Id,
                    StorageVolumeName = storageVolume.Name
                };

                if (!provisioningVolumesConfiguration.RepositoryVolumes.Any(volume1 => volume1.StorageVolumeName.Equals(volume.StorageVolumeName)))
                {
                    provisioningVolumesConfiguration.RepositoryVolumes.Add(volume);
                }
            }

            // Mount points for VM volumes come from the OS disk's first partition, or stay null
            // when it cannot be found.
            foreach (IStorageVolume storageVolume in existingStorageVolumes.Where(
                sv => OldVmDiskPrefixes.Any(prefix => sv.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))))
            {
                var volume = new ProvisioningVolume
                {
                    ControllerId = storageVolume.StoragePool.Enclosure.Controller.Id,
                    DeviceId = storageVolume.DeviceId,
                    StorageVolumeId = storageVolume.Id,
                    StorageVolumeName = storageVolume.Name,
                    MountPoint = this.GetStorageVolumeMountPoint(storageVolume, isRepositoryMountPoint: false)
                };

                if (!provisioningVolumesConfiguration.VirtualReservedVolumes.Any(volume1 => volume1.StorageVolumeName.Equals(volume.StorageVolumeName)))
                {
                    provisioningVolumesConfiguration.VirtualReservedVolumes.Add(volume);
                }
            }
        }
        
        /// <summary>
        /// Returns the first configuration that deserializes from a root in list order; a file that
        /// throws is logged and the next root tried. An empty list or no readable file gives null.
        /// </summary>
        private ProvisioningVolumesConfiguration FindAndDeserializeProvisioningConfiguration(IList<string> volumeRoots)
        {
            foreach (string volumeRoot in volumeRoots)
            {
                string provisioningSettingsFile = Path.Combine(volumeRoot, ProvisioningConfigurationFileName);

                if (File.Exists(provisioningSettingsFile))
                {
                    try
                    {
                        // The lock keeps this read from overlapping with a truncate-and-rewrite by
                        // UpdateProvisioningConfiguration in this instance.
                        lock (this._configurationLock)
                        {
                            using (var streamReader = new StreamReader(provisioningSettingsFile))
                            {
                                return ConfigurationSerializer.Deserialize(streamReader) as ProvisioningVolumesConfiguration;
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        this._logger.WarnException(e,
                            "Unable to deserialize provisioning configuration file '{0}'", provisioningSettingsFile);
                    }
                }
            }

            this._logger.Debug(@"Provisioning configuration was not found on any of the provided volumes: {0}",
                String.Join(", ", volumeRoots));

            return null;
        }

        /// <summary>
        /// Writes the same configuration to the root of every online RAID-bus partition as reported
        /// by the OS, after temporarily mounting partitions that have no folder path or drive
        /// letter.
        /// </summary>
        public void UpdateProvisioningConfiguration(ProvisioningVolumesConfiguration configuration)
        {
            IDictionary<IMsftPartition, string> partitionWithAssignedAccessPaths = this.AssignAccessPathToAllPartitions();

            try
            {
                List<string> fixedDiskRoots = this.GetFixedDiskRoots(useMetadata: false).ToList();

                // One lock spans all writes. If one write throws, the later roots are not written,
                // and the exception propagates after the temporary mounts are removed.
                lock (this._configurationLock)
                {
                    foreach (string volumeRoot in fixedDiskRoots)
                    {
                        string fileName = Path.Combine(volumeRoot, ProvisioningConfigurationFileName);
                        SerializeProvisioningConfigurationThreadUnsafe(fileName, configuration);
                    }
                }

                this._logger.Debug(
                        "Provisioning configuration updated on volumes {0}. New configuration content:{1}{2}",
                        String.Join(", ", fixedDiskRoots),
                        Environment.NewLine,
                        configuration.ToString());
            }
            finally
            {
                foreach (KeyValuePair<IMsftPartition, string> partitionWithAssignedAccessPathKVP in partitionWithAssignedAccessPaths)
                {
                    IMsftPartition partitionWithAssignedAccessPath = partitionWithAssignedAccessPathKVP.Key;
                    string assignedAccessPath = partitionWithAssignedAccessPathKVP.Value;

                    try
                    {
                        this._logger.Debug("Removing the access path '{0}'", assignedAccessPath);
                        partitionWithAssignedAccessPath.RemoveAccessPath(assignedAccessPath);
                        Directory.Delete(assignedAccessPath, recursive: true);
                    }
                    catch (Exception e)
                    {
                        this._logger.WarnException(e, "Error during removing the access path '{0}'", assignedAccessPath);
                    }
                }
            }
        }
        
        /// <summary>
        /// The caller must hold _configurationLock; this method does not take it.
        /// </summary>
        private void SerializeProvisioningConfigurationThreadUnsafe(
            string fileName, ProvisioningVolumesConfiguration configuration)
        {
            using (var fileStream = new FileStream(fileName, FileMode.OpenOrCreate, FileAccess.ReadWrite))
            {
                // OpenOrCreate keeps existing bytes, so truncating first keeps a shorter new XML
                // from leaving old trailing content.
                fileStream.SetLength(0);
                ConfigurationSerializer.Serialize(fileStream, configuration);
            }

            // Failing to hide the file is logged only; the content has already been written.
            try
            {
                FileAttributes attributes = File.GetAttributes(fileName);
                File.SetAttributes(fileName, attributes | FileAttributes.Hidden);
            }
            catch (Exception e)
            {
                this._logger.ErrorException(e, @"Failed to set hidden attribute for file {0}", fileName);
            }
        }
        
        /// <summary>
        /// Expects Root/EncapsulatedObject/Volumes with Volume children; a missing root or element
        /// throws InvalidDataException, which ReadSrmConfiguration logs before trying the next
        /// file.
        /// </summary>
        private static void ReadSrmConfigurationFile(string fileName, ProvisioningVolumesConfiguration configuration)
        {
            XDocument srmConfiguration = XDocument.Load(fileName);
            if (srmConfiguration.Root == null)
            {
                throw new InvalidDataException(SafeFormatter.Format(OperatingSystemServiceLocalization.Culture,
                    OperatingSystemServiceLocalization.GetXmlRootElementError, fileName));
            }
            
            XElement encapsulatedObjects = GetXmlElement(srmConfiguration.Root, "EncapsulatedObject");
            XElement volumeElements = GetXmlElement(encapsulatedObjects, "Volumes");

            foreach (XElement volumeElement in volumeElements.Elements("Volume"))
            {
                ParseSrmVolume(volumeElement, configuration);
            }
        }

        private static XElement GetXmlElement(XElement parentElement, string elementName)
        {
            // Element returns only the first direct child with this name, so deeper elements are
            // not found.
            XElement element = parentElement.Element(elementName);
            if (element == null)
            {
                throw new InvalidDataException(String.Format(OperatingSystemServiceLocalization.Culture,
                    OperatingSystemServiceLocalization.XmlElementNotFoundError, elementName));
            }

            return element;
        }
        
        /// <summary>
        /// All six child elements are required; the Name element becomes StorageVolumeId and
        /// ElementName becomes StorageVolumeName.
        /// </summary>
        private static void ParseSrmVolume(XElement volumeElement, ProvisioningVolumesConfiguration configuration)
        {
            string deviceId = GetXmlElement(volumeElement, "DeviceID").Value;
            string volumeName = GetXmlElement(volumeElement, "Name").Value;
            string storageVolumeName = GetXmlElement(volumeElement, "ElementName").Value;
            string mountPoint = GetXmlElement(volumeElement, "MountPoint").Value;
            string volumeType = GetXmlElement(volumeElement, "VolumeType").Value;
            string controllerId = GetXmlElement(volumeElement, "ControllerID").Value;

            // Enum.Parse is case-sensitive and throws ArgumentException for a name the enum does
            // not define.
            SrmProvisioningVolumeType srmProvisioningVolumeType = (SrmProvisioningVolumeType) Enum.Parse(typeof (SrmProvisioningVolumeType), volumeType);

            var newVolume = new ProvisioningVolume
            {
                DeviceId = deviceId,
                StorageVolumeId = volumeName,
                StorageVolumeName = storageVolumeName,
                ControllerId = controllerId,
                MountPoint = mountPoint
            };

            // Only Repository and VM_Reserve entries are kept; any other type is parsed and then
            // ignored.
            switch (srmProvisioningVolumeType)
            {
               case SrmProvisioningVolumeType.Repository:
                    configuration.RepositoryVolumes.Add(newVolume);
                    break;
                case SrmProvisioningVolumeType.VM_Reserve:
                    configuration.VirtualReservedVolumes.Add(newVolume);
                    break;
            }
        }

        /// <summary>
        /// Finds the backup and RASR volumes and puts them in the configuration passed.
        /// </summary>
        /// <param name="configuration">The configuration to populate.</param>
        /// <param name="existingStorageVolumes">The storage volumes known to RAID controller.</param>
        private void FindBackupAndRasrVolumes(
            ProvisioningVolumesConfiguration configuration,
            IEnumerable<IStorageVolume> existingStorageVolumes)
        {
            // Only volumes on internal controllers are considered; names are matched
            // case-insensitively against the RASR and backup names.
            foreach (IStorageVolume storageVolume in existingStorageVolumes.Where(sv => sv.StoragePool.Enclosure.Controller.IsInternal))
            {
                if (String.Equals(storageVolume.Name, RasrDiskName, StringComparison.OrdinalIgnoreCase))
                {
                    var volume = new ProvisioningVolume
                    {
                        StorageVolumeName = storageVolume.Name,
                        StorageVolumeId = storageVolume.Id,
                        DeviceId = storageVolume.DeviceId,
                        ControllerId = storageVolume.StoragePool.Enclosure.Controller.Id,
                        MountPoint = GetDriveLetterOrAccessPath(storageVolume.DiskSystemNumber),
                    };

                    configuration.RasrVolumes.Add(volume);
                }
                else if (String.Equals(storageVolume.Name, WindowsBackupDiskName, StringComparison.OrdinalIgnoreCase))
                {
                    var volume = new ProvisioningVolume
                    {
                        StorageVolumeName = storageVolume.Name,
                        StorageVolumeId = storageVolume.Id,
                        DeviceId = storageVolume.DeviceId,
                        ControllerId = storageVolume.StoragePool.Enclosure.Controller.Id,
                        MountPoint = GetDriveLetterOrAccessPath(storageVolume.DiskSystemNumber),
                    };

                    configuration.BackupVolumes.Add(volume);
                }
            }
        }

        /// <summary>
        /// Returns the first partition's drive letter as a root such as "E:\" for letter E; failing
        /// that, the first non-empty access path, which may be a \\ path; or null when the
        /// partition has no paths.
        /// </summary>
        private string GetDriveLetterOrAccessPath(uint diskNumber)
        {
            // A missing disk is not checked for here before its first partition is requested.
            IMsftPartition partition = this._msftStorageObjectsProvider
                .GetDiskByNumber(diskNumber)
                .GetFirstPartition();

            // Try drive letter first
            if (partition.HasDriveLetter)
            {
                return String.Format(CultureInfo.InvariantCulture, @"{0}:\", partition.DriveLetter);
            }

            if (!partition.AccessPaths.Any())
            {
                return null;
            }

            return partition.AccessPaths.FirstOrDefault(x => !String.IsNullOrEmpty(x));
        }

        /// <summary>
        /// Gets the fixed disk roots.
        /// </summary>
        /// <param name="useMetadata">if set to <c>true</c> will use the appliance metadata service to find the roots. Otherwise, it will ask the OS itself.</param>
        /// <returns></returns>
        private IEnumerable<string> GetFixedDiskRoots(bool useMetadata)
        {
            var disks = new Collection<string>();

            List<IList<string>> accessPaths = new List<IList<string>>();

            if (useMetadata)
            {
                foreach (MsftDiskSummary diskSummary in this._applianceMetadataService.GetMsftDisksSummary())
                {
                    if (diskSummary.BusType == DiskBusType.Raid)
                    {
                        foreach (MsftPartitionSummary partitionSummary in diskSummary.PartitionSummaries)
                        {
                            // Metadata lists every partition of a RAID disk, online or not, and
                            // can lag behind the OS.
                            accessPaths.Add(partitionSummary.AccessPaths);
                        }
                    }
                }
            }
            else
            {
                // The OS branch lists only online partitions.
                foreach (IMsftPartition partition in this._msftStorageObjectsProvider.GetAllOnlinePartitions())
                {
                    if (partition.Disk.BusType == DiskBusType.Raid)
                    {
                        accessPaths.Add(partition.AccessPaths.ToList());
                    }
                }
            }

            foreach (IList<string> partition in accessPaths)
            {
                if (partition.Any(x => !x.StartsWith(@"\\", StringComparison.OrdinalIgnoreCase)))
                {
                    disks.Add(partition.First(x => !x.StartsWith(@"\\", StringComparison.OrdinalIgnoreCase)));
                }
            }

            return disks;
        }

        /// <summary>
        /// Assigns the access path to all partitions. This is done to assign the access path to
        /// a partition which has no access path. We need to look at all of them to find recorded
        /// service metadata. The caller is supposed to dismount partitions after the job is done.
        /// </summary>
        /// <returns>The partitions to which an access path was assigned, with the assigned access paths.</returns>
        private IDictionary<IMsftPartition, string> AssignAccessPathToAllPartitions()
        {
            string mountPointRoot = Path.GetPathRoot(Environment.SystemDirectory);
            Dictionary<IMsftPartition, string> partitionWithAccessPaths = new Dictionary<IMsftPartition, string>();

            foreach (IMsftPartition partition in this._msftStorageObjectsProvider.GetAllOnlinePartitions())
            {
                // Partitions that have a path other than a \\ path are left alone; the rest get a
                // temporary GUID folder. The loop retries until the folder name is unused.
                if (!partition.AccessPaths.Any(x => !x.StartsWith(@"\\", StringComparison.OrdinalIgnoreCase)))
                {
                    // GUID names make collisions unlikely, and the loop below still regenerates a
                    // name until no directory exists there.
                    string mountPoint = Path.Combine(mountPointRoot, Guid.NewGuid().ToString());

                    while (Directory.Exists(mountPoint))
                    {
                        mountPoint = Path.Combine(mountPointRoot, Guid.NewGuid().ToString());
                    }

                    this._logger.Debug("Assign the access path '{0}'", mountPoint);
                    Directory.CreateDirectory(mountPoint);

                    try
                    {
                        partition.AddAccessPath(mountPoint);
                        // A partition is recorded only after its path was added, so the caller
                        // never removes a path that was not assigned.
                        partitionWithAccessPaths[partition] = mountPoint;
                    }
                    catch (MsftException e)
                    {
                        this._logger.WarnException(e, @"Unable to mount partition which is located on the disk number {0}, partition number {1}", 
                            partition.Disk.DiskNumber, partition.PartitionNumber);

                        // Cleaning up the mounting point so OS would behave properly.
                        if (Directory.Exists(mountPoint))
                        {
                            Directory.Delete(mountPoint);
                        }
                    }
                }
            } 
            
            return partitionWithAccessPaths;
        }

        /// <summary>
        /// Deletes the legacy SRM file from every metadata-listed root and from the legacy folder
        /// under the system drive; delete failures from IOException are logged and the loop
        /// continues.
        /// </summary>
        private void CleanSrmConfiguration()
        {
            // Example: with SYSTEMDRIVE set to "C:", the folder becomes "C:" plus the separator
            // plus the legacy folder name.
            string oldConfigurationFolder =
                String.Format(CultureInfo.InvariantCulture, @"{0}{1}{2}",
                    Environment.GetEnvironmentVariable(SystemDriveVariableName),
                    Path.DirectorySeparatorChar,
                    TorritixPowerVaultFolderName);

            List<string> fixedDiskRoots = this.GetFixedDiskRoots(useMetadata: true).ToList();
            fixedDiskRoots.Add(oldConfigurationFolder);

            foreach (string volumeRoot in fixedDiskRoots)
            {
                string fileName = Path.Combine(volumeRoot, SrmConfigurationFile);
                if (File.Exists(fileName))
                {
                    try
                    {
                        File.Delete(fileName);
                    }
                    catch (IOException e)
                    {
                        this._logger.WarnException(e, "Unable to delete file '{0}'", fileName);
                    }
                }
            }
        }

        // Support for pre-FTBU to FTBU upgradation path.
        private string GetStorageVolumeMountPoint(IStorageVolume storageVolume, bool isRepositoryMountPoint)
        {
            // For repository volumes the result is always the template path; for VM volumes it is
            // the first partition's first access path not starting with \\?, or null.
            string diskFolderName = null;

            if (isRepositoryMountPoint)
            {
                // The first subdirectory of any root whose full path starts with that root plus
                // the first repository prefix supplies the folder name. Example: "D:\DL_REP1"
                // gives "C:\DLdisks\DL_REP1".
                foreach (string root in GetFixedDiskRoots(useMetadata: false))
                {
                    string path = Directory.GetDirectories(root).FirstOrDefault(x => x.StartsWith(Path.Combine(root, OldRepositoryDiskPrefixes[0]), StringComparison.OrdinalIgnoreCase));

                    if (!String.IsNullOrEmpty(path))
                    {
                        diskFolderName = Path.GetFileName(path);
                        break;
                    }
                }
            }

            // With no matching folder, the storage volume name fills the template instead.
            string diskFolderNameTemp = diskFolderName ?? storageVolume.Name;
            string actualMountPoint = isRepositoryMountPoint
                ? String.Format(CultureInfo.InvariantCulture, OldMountPointTemplate, diskFolderNameTemp)
                : null;

            IMsftDisk msftDisk = null;
            IMsftPartition msftPartition = null;

            try
            {
                msftDisk = this.FindDiskByDiskNumber(storageVolume.DiskSystemNumber);
            }
            catch (RaidException)
            {
                // Ignore RaidExceptions otherwise it would fail if the disk cannot be found.
            }

            // Reached only when FindDiskByDiskNumber threw and the exception was swallowed.
            if (msftDisk == null)
            {
                return actualMountPoint;
            }

            try
            {
                msftPartition = msftDisk.GetFirstPartition();
            }
            catch (RaidException)
            {
                // Ignore RaidExceptions otherwise it would fail if the partition cannot be found.
            }

            if (msftPartition == null || msftPartition.AccessPaths == null)
            {
                return actualMountPoint;
            }

            // For a repository volume actualMountPoint is already set, so the OS paths are only
            // used for VM volumes.
            return actualMountPoint ?? msftPartition.AccessPaths.FirstOrDefault(ap => !ap.StartsWith(@"\\?", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Throws RaidException instead of returning null, so callers can use the result directly.
        /// </summary>
        private IMsftDisk FindDiskByDiskNumber(uint diskSystemNumber)
        {
            IMsftDisk msftDisk = this._msftStorageObjectsProvider
                .GetDiskByNumber(diskSystemNumber);

            if (msftDisk == null)
            {
                throw new RaidException(SafeFormatter.Format(OperatingSystemServiceLocalization.Culture,
                    OperatingSystemServiceLocalization.MsftDiskNotFoundError, diskSystemNumber));
            }

            return msftDisk;
        }

        /// <summary>
        /// All free disks must share one capacity, otherwise RaidException is thrown; the first
        /// redundancyDiskCount disks are skipped and the rest summed. Example: 5 disks of 4 TB with
        /// redundancy 2 give 12 TB.
        /// </summary>
        private static ulong GetAvailableSpaceOnFreeDisks(ushort redundancyDiskCount, IEnumerable<IPhysicalDisk> freeDisks)
        {
            ulong
                size = 0,
                extendSize = 0;

            foreach (IPhysicalDisk diskRemain in freeDisks)
            {
                if (extendSize == 0)
                {
                    extendSize = diskRemain.Capacity;
                }
                else if (extendSize != diskRemain.Capacity)
                {
                    throw new RaidException(SafeFormatter.Format(OperatingSystemServiceLocalization.Culture,
                        OperatingSystemServiceLocalization.DifferentsExtentSizesError,
                        diskRemain.Enclosure.EnclosureName));
                }

                if (redundancyDiskCount > 0)
                {
                    // The count is a by-value parameter, so decrementing it only affects this
                    // loop.
                    redundancyDiskCount--;
                    continue;
                }

                size += diskRemain.Capacity;
            }

            return size;
        }

        /// <summary>
        /// Returns disks that are free, present and without failures, but throws RaidException when
        /// in-use disks make those free disks unusable. The thrown message carries the number of
        /// disks counted as unavailable.
        /// </summary>
        private static IList<IPhysicalDisk> GetAvailableDisks(IEnclosure enclosure)
        {
            int unavailableDisks = 0;

            var allDisks = enclosure.GetDisks().ToList();

            // Find disks in use
            var busyDisks = allDisks.Where(d => !d.IsFree && !d.IsRemoved).ToList();

            // Find available disks
            var freeDisks = allDisks.Where(d => !d.IsRemoved && !d.HasFailures && d.IsFree)
                .ToList();

            if (enclosure.Controller.IsInternal)
            {
                // Internal controller/chassis may have free disks even if repository disk exists
                if (freeDisks.Any() && busyDisks.Count > Appliance4X00FamilySystemDisksCount)
                {
                    unavailableDisks = busyDisks.Count - Appliance4X00FamilySystemDisksCount;
                }
            }
            else
            {
                // For external chassis (expansions) free disks are only available when there is no in use disks
                if (busyDisks.Count > 0 && freeDisks.Count > 0)
                {
                    unavailableDisks = busyDisks.Count;
                }
            }

            if (unavailableDisks > 0)
            {
                throw new RaidException(SafeFormatter.Format(OperatingSystemServiceLocalization.Culture,
                    OperatingSystemServiceLocalization.InvalidStorageConfigurationForEnclosureError,
                    enclosure.EnclosureName, unavailableDisks));
            }

            return freeDisks;
        }

        /// <summary>
        /// Determines whether the supplied name is one of the well-known Legacy volume names which have no serial suffix.
        /// </summary>
        /// <param name="volumeName">Name of the volume.</param>
        /// <returns><c>true</c> if it is a well-known volume name, <c>false</c> otherwise.</returns>
        public static bool IsWellKnownLegacyVolumeName(string volumeName)
        {
            return String.Equals(volumeName, LegacyOperatingSystemVolumeName, StringComparison.OrdinalIgnoreCase) ||
                String.Equals(volumeName, LegacyRecoveryVolumeName, StringComparison.OrdinalIgnoreCase) ||
                String.Equals(volumeName, LegacyWindowsVolumeName, StringComparison.OrdinalIgnoreCase);
        }
    }
}
