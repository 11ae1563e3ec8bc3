/*
 * Manages one Hyper-V virtual machine through the WMI v2 virtualization classes. Some disk and DVD
 * work goes through hyper-v PowerShell cmdlets run as separate PowerShell.exe commands. Most
 * changes are made by filling a WMI setting-data object, serializing it to CIM DTD 2.0 text and
 * passing it to a method of the virtual system management service obtained in the constructor. A
 * lazily built list of controller type, number, location and path records, parsed from cmdlet
 * table output, is the shared state used to choose free controller slots and to find disks to
 * detach; attach, detach and ISO operations add to or remove from it after their cmdlet calls
 * return. Creating from a configuration runs in a fixed order: import the copied file as a planned
 * system, strip its snapshots, disks and adapters, adjust settings, validate, then realize.
 */
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Contracts.Virtualization.HyperV.Protection;
using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
using Replay.Common.Implementation.WmiApi;
using System;
using System.Management;
using System.Text.RegularExpressions;
using System.Linq;
using System.Globalization;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Caching;
using System.Threading;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Implementation.PowerShellExecution;
using Replay.Localization.Base.Contracts;
using Replay.Logging;

namespace Replay.Common.Implementation.Virtualization.HyperV.Version2
{
    /// <summary>
    /// Hyper-V WMI v2 implementation of the base machine operations, used through the protected
    /// Internal overrides; every instance is bound to the VirtualMachine object exposed by the base
    /// class.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling",
        Justification = "Cann't do anything with this")]
    public class HyperVWmi2VirtualMachine : BaseHyperVWmiVirtualMachine
    {
        /// <summary>
        /// The doubled braces are format escapes, so after string.Format the text runs
        /// PowerShell.exe -Command {...} with the machine id at {0}; the output is a four-column
        /// table that DiskInfoRegex reads line by line.
        /// </summary>
        const string GetDvdCmdlet = @"PowerShell.exe -Command {{hyper-v\Get-VM -Id ('{0}') | Get-VMDvdDrive | Select-Object -Property ControllerType,ControllerNumber,ControllerLocation,Path}}";
        /// <summary>
        /// The drive is selected by controller number {1} and location {2}, and the ISO path {3}
        /// sits inside double quotes, so callers must pass it through EscapeForDoubleQuotes.
        /// </summary>
        const string SetDvdCmdlet = @"PowerShell.exe -Command {{hyper-v\Get-VM -Id ('{0}') | Get-VMDvdDrive -ControllerNumber {1} -ControllerLocation {2} | Set-VMDvdDrive -Path ""{3}"" -Verbose}}";
        /// <summary>
        /// Produces the same four-column table as the DVD query; GetStorageControllerDisks joins
        /// the two outputs before parsing.
        /// </summary>
        const string GetVhdCmdlet = @"PowerShell.exe -Command {{hyper-v\Get-VM -Id ('{0}') | Get-VMHardDiskDrive | Select-Object -Property ControllerType,ControllerNumber,ControllerLocation,Path}}";
        /// <summary>
        /// Identifies the drive only by controller type, number and location, so whatever occupies
        /// that slot is removed; the type is the enum value formatted by string.Format.
        /// </summary>
        const string RemoveVhdCmdlet = @"PowerShell.exe -Command {{hyper-v\Get-VM -Id ('{0}') | Get-VMHardDiskDrive -ControllerType {1} -ControllerNumber {2} -ControllerLocation {3} | Remove-VMHardDiskDrive}}";
        /// <summary>
        /// The path goes inside double quotes and is escaped with EscapeForDoubleQuotes before
        /// formatting.
        /// </summary>
        const string AddVhdCmdlet = @"PowerShell.exe -Command {{hyper-v\Get-VM -Id ('{0}') | Add-VMHardDiskDrive -ControllerType {1} -ControllerNumber {2} -ControllerLocation {3} -Path ""{4}""}}";
        /// <summary>
        /// Prints a one-column table; GetVirtualDisksWithSnapshotsInternal drops its two header
        /// lines and treats every other line as a disk path.
        /// </summary>
        const string GetVhdPathCmdlet = @"PowerShell.exe -Command {{hyper-v\Get-VM -Id ('{0}') | Get-VMHardDiskDrive | Select-Object -Property Path}}";
        /// <summary>
        /// The path sits inside single quotes, so callers double any single quote through
        /// EscapeForSingleQuotes; an empty ParentPath marks a base disk.
        /// </summary>
        const string GetVhdParentPathCmdlet = @"PowerShell.exe -Command {{hyper-v\Get-VHD -Path '{0}' | Select-Object -Property ParentPath}}";
        /// <summary>
        /// The -GenerateNewId -Copy switches make the cmdlet produce a planned machine with a fresh
        /// id; only that id's GUID text is printed, which ImportVirtualMachine parses.
        /// </summary>
        const string GetPlannedVMGuidCmdlet = @"PowerShell.exe -Command {{(Compare-VM -Path '{0}' -GenerateNewId -Copy).VM.Id.Guid}}";
        /// <summary>
        /// Case-insensitive and applied per line: a line such as "SCSI 0 1 D:\vm\a.vhdx" yields
        /// Ctrl SCSI, Num 0, Loc 1, Path D:\vm\a.vhdx, while "IDE 1 0" with nothing after it yields
        /// an empty Path. Header and dash lines never match, because a controller word followed by
        /// two digit groups is required.
        /// </summary>
        const string DiskInfoRegex = @"(?m:(?i:\s*(?<Ctrl>IDE|SCSI)\s+(?<Num>\d+)\s+(?<Loc>\d+)\s+(?<Path>$|.+?\.(?:vhdx|vhd|iso|avhdx))\s*))";
        /// <summary>
        /// Captures the run of digits after the second backslash of an instance id, so an id of the
        /// form prefix:ABC\DEF\3 gives "3"; GetControllerNumber returns that group.
        /// </summary>
        const string InstanceIdRegex = @"Microsoft:[A-Za-z0-9\-]+\\[A-Za-z0-9\-]+\\(\d+)";
        /// <summary>
        /// WMI object path of a planned system keyed by its Name, into which ImportVirtualMachine
        /// puts the GUID printed by Compare-VM.
        /// </summary>
        const string PlannedComputerSystemPathTemplate = "Msvm_PlannedComputerSystem.CreationClassName='Msvm_PlannedComputerSystem',Name='{0}'";

        /// <summary>
        /// Controller slot records for this machine, filled on first access from two cmdlet calls.
        /// Writers lock on the Lazy instance itself, while slot searches and lookups read Value
        /// without that lock.
        /// </summary>
        private readonly Lazy<IList<StorageControllerDisk>> _virtualDisks;

        public HyperVWmi2VirtualMachine(IHyperVWmiConnection hyperVWmiConnection, IHyperVHelper hyperVHelper,
            HyperVExtendedParameters hyperVExtendedParameters, CancellationToken cancellationToken)
            : base(hyperVWmiConnection, hyperVHelper, hyperVExtendedParameters.UseVhdx, cancellationToken)
        {
            // Obtained eagerly, because almost every operation below invokes a method on this
            // service.
            VirtualSystemManagementService = CallWithCancellation(ObtainVirtualSystemManagementService);
            // The factory only runs on the first Value access, so building the object does not
            // start any PowerShell process.
            _virtualDisks = new Lazy<IList<StorageControllerDisk>>(() =>
                CallWithCancellation(GetStorageControllerDisks));
            // Only UseVhdx is passed to the base constructor; the full parameter set is kept here
            // for derived classes.
            HyperVExtendedParameters = hyperVExtendedParameters;
        }

        protected HyperVExtendedParameters HyperVExtendedParameters { get; set; }

        protected override HyperVVersion HyperVVersion => HyperVVersion.WmiV2;

        /// <summary>
        /// Defines an empty machine from a settings object alone, with no reference configuration
        /// and no resource settings, then fixes its boot order before returning it.
        /// </summary>
        protected override ManagementObject CreateNewAndAttachInternal(string name, string description, string location)
        {
            ManagementBaseObject parameters = null;
            ManagementObject settingsData = null;
            ManagementBaseObject outParams = null;
            ManagementObject result = null;
            WithDispose(() =>
            {
                // A fresh VirtualSystemSettingData instance carries name, description and data
                // roots into DefineSystem.
                settingsData = HyperVWmiConnection.Wmi.CreateManagementClassInstance(WmiDefinitions.WmiObject.VirtualSystemSettingData);
                
                Dictionary<string, object> vmSettingsParametersDictionary = GetVmSettingsParametersDictionary(name, description, location);
                HyperVWmiConnection.Wmi.FillInvocationParameters(settingsData, vmSettingsParametersDictionary);
                parameters = HyperVWmiConnection.Wmi.GetMethodParameters(VirtualSystemManagementService, WmiDefinitions.VirtualSystemManagementServiceMethod.DefineSystem);
                // Null ReferenceConfiguration and ResourceSettings mean the definition is built
                // only from SystemSettings.
                HyperVWmiConnection.Wmi.FillInvocationParameters(parameters, new Dictionary<string, object>
                {
                    {WmiDefinitions.WmiProperty.ReferenceConfiguration, null},
                    {WmiDefinitions.WmiProperty.ResourceSettings, null},
                    { WmiDefinitions.WmiProperty.SystemSettings, settingsData }
                });
                outParams = HyperVWmiConnection.Wmi.InvokeObject(VirtualSystemManagementService, WmiDefinitions.VirtualSystemManagementServiceMethod.DefineSystem, parameters);
                // ResultingSystem holds a WMI object path string, which is wrapped so the new
                // machine can be read and modified.
                result = new ManagementObject((string) outParams[WmiDefinitions.WmiProperty.ResultingSystem]);
            }, outParams, parameters, settingsData);

            // The boot order is corrected on the new machine itself, since
            // GetVirtualMachineSettingData is passed this object rather than the instance's
            // VirtualMachine.
            RearrangeBootOrderInternal(result);
            return result;
        }

        /// <summary>
        /// Creates a machine from configuration files instead of from scratch. The files are copied
        /// into location, the single XML or VMCX file among them is imported as a planned system,
        /// and all changes are applied to that planned system before it is realized, because a
        /// realized machine is a different WMI object.
        /// </summary>
        protected override ManagementObject CreateNewAndAttachInternal(string name, string description, string location,
           HyperVVirtualMachineConfiguration configuration)
        {
            VirtualMachineConfigurationFileCollection configurationFiles = configuration.ConfigurationFiles;
            WriteConfigurationFilesTemplateToDisk(location, configurationFiles);
            // Single throws InvalidOperationException when the collection holds no XML or VMCX
            // file or more than one.
            string filePath = configurationFiles.Cast<HyperVVirtualMachineConfigurationFile>().Single(
                x => x.FileType == HyperVConfigurationFileType.Xml ||
                     x.FileType == HyperVConfigurationFileType.Vmcx)
                .FileName;
            // Import reads the copy placed in location, not the source path, so
            // WriteConfigurationFilesTemplateToDisk must run first.
            string configFilePath = Path.Combine(location, Path.GetFileName(filePath));

            ManagementObject virtualMachine = null;
            ManagementObject plannedVirtualMachine = null;
            WithDispose(() =>
            {
                plannedVirtualMachine = ImportVirtualMachine(configFilePath);

                // Snapshots, storage and network adapters described by the source configuration
                // are removed from the planned system, so validation and realization see only its
                // base settings.
                RemoveMissingComponnentsFromConfiguration(plannedVirtualMachine);
                // Must run before UpdateVirtualMachineLocation and validation so the checkpoint
                // type is part of the validated configuration.
                RestoreCheckpointConfiguration(plannedVirtualMachine, configuration.SnapshotsType);
                UpdateVirtualMachineLocation(plannedVirtualMachine, location);

                // Version text is compared with "5.0" ignoring case; the result is kept because
                // the same test decides both the extra adapter before validation and the adapter
                // removal after realization.
                bool equalsToConfigVersion = EqualsToConfigVersion(plannedVirtualMachine, "5.0");
                if (equalsToConfigVersion)
                {
                    AddDefaultNetworkConfiguration(plannedVirtualMachine);
                }

                // ValidatePlannedSystem runs after all edits, so it checks the final planned
                // configuration.
                ValidateImportedVirtualMachine(plannedVirtualMachine);

                // After this call the planned object no longer describes the machine; later steps
                // use the realized virtualMachine.
                virtualMachine = RealizePlannedVirtualMachine(plannedVirtualMachine);

                if (equalsToConfigVersion)
                {
                    // Adapters are stripped from the realized machine, undoing the default adapter
                    // added for configuration version 5.0.
                    RemoveNetworkAdapters(virtualMachine);
                }

                // Deletion of the copied templates is the last step inside the action, so it is
                // skipped when any earlier step throws.
                RemoveConfigurationFilesTemplateFromDisk(location, configurationFiles);
            }, plannedVirtualMachine);

            Logger.Debug("Virtual machine '{0}' was created from configuration file '{1}'", name, filePath);
            return virtualMachine;
        }

        /// <summary>
        /// Virtual so derived classes can add or change DefineSystem settings; both data roots
        /// point at location, so configuration and checkpoint data share one folder.
        /// </summary>
        protected virtual Dictionary<string, object> GetVmSettingsParametersDictionary(string name, string description, string location)
        {
            var parametersDictionary = new Dictionary<string, object>
            {
                {WmiDefinitions.WmiProperty.ElementName, name},
                {WmiDefinitions.WmiProperty.Description, description},
                {"SnapshotDataRoot", location},
                {WmiDefinitions.WmiProperty.ConfigurationDataRoot, location}
            };
            return parametersDictionary;
        }

        /// <summary>
        /// Destroys the machine through DestroySystem, passing the path of the VirtualMachine
        /// object as AffectedSystem.
        /// </summary>
        protected override void DeleteInternal()
        {
            ManagementBaseObject parameters = null;
            ManagementBaseObject outParams = null;
            WithDispose(() =>
            {
                parameters = HyperVWmiConnection.Wmi.GetMethodParameters(VirtualSystemManagementService,
                    WmiDefinitions.VirtualSystemManagementServiceMethod.DestroySystem);
                HyperVWmiConnection.Wmi.FillInvocationParameters(parameters,
                    new Dictionary<string, object> { { WmiDefinitions.WmiProperty.AffectedSystem, VirtualMachine.Path.Path } });
                outParams = HyperVWmiConnection.Wmi.InvokeObject(VirtualSystemManagementService, WmiDefinitions.VirtualSystemManagementServiceMethod.DestroySystem, parameters);
                // The name is read from the already loaded VirtualMachine object after the destroy
                // call.
                Logger.Debug("Virtual machine '{0}' was deleted", VirtualMachine[WmiDefinitions.WmiProperty.Name]);
            }, parameters, outParams);
        }

        /// <summary>
        /// Changes ElementName, the display name, and leaves Name alone; Name is the value the
        /// cmdlet templates pass to Get-VM -Id.
        /// </summary>
        protected override void RenameVirtualMachineInternal(string newVirtualMachineName)
        {
            ManagementBaseObject parameters = null;
            ManagementObject settingData = null;
            ManagementBaseObject outParams = null;
            WithDispose(() =>
            {
                // Captured before the setting data is modified so the log can show both names.
                var oldVirtualMachineName = VirtualMachine[WmiDefinitions.WmiProperty.ElementName];
                settingData = GetVirtualMachineSettingData();
                settingData[WmiDefinitions.WmiProperty.ElementName] = newVirtualMachineName;
                parameters = HyperVWmiConnection.Wmi.GetMethodParameters(VirtualSystemManagementService, WmiDefinitions.VirtualSystemManagementServiceMethod.ModifySystemSettings);
                // ModifySystemSettings takes the whole settings object as CIM DTD 2.0 text, not as
                // an object reference.
                parameters[WmiDefinitions.WmiProperty.SystemSettings] = HyperVWmiConnection.Wmi.GetText(settingData, TextFormat.CimDtd20);
                outParams = HyperVWmiConnection.Wmi.InvokeObject(VirtualSystemManagementService,
                    WmiDefinitions.VirtualSystemManagementServiceMethod.ModifySystemSettings, parameters);
                Logger.Debug("Virtual machine '{0}' has been renamed. Old name '{1}' new name '{2}'", VirtualMachine[WmiDefinitions.WmiProperty.Name], oldVirtualMachineName, newVirtualMachineName);
            }, parameters, settingData, outParams);
        }

        /// <summary>
        /// Sets VirtualQuantity on the memory setting data and applies it through
        /// ModifyResourceSettings; the value is logged as megabytes.
        /// </summary>
        protected override void SetRamMegabytesInternal(ulong ramValue)
        {
            ManagementObject ramSetting = null;
            WithDispose(() =>
            {
                ramSetting = GetVirtualMachineConcreteSettingData(WmiDefinitions.MemorySettingData);
                ramSetting[WmiDefinitions.WmiProperty.VirtualQuantity] = ramValue;
                ChangeVirtualMachineSetting(ramSetting);
                Logger.Debug("Virtual machine '{0}' RAM has been changed. New value {1}Mb", VirtualMachine[WmiDefinitions.WmiProperty.Name], ramValue);
            }, ramSetting);
        }

        /// <summary>
        /// Same path as the RAM change, but on the processor setting data, with VirtualQuantity
        /// holding the processor count.
        /// </summary>
        protected override void SetProcessorCountInternal(ushort processorCount)
        {
            ManagementObject processorSetting = null;
            WithDispose(() =>
            {
                processorSetting = GetVirtualMachineConcreteSettingData(WmiDefinitions.ProcessorSettingData);
                processorSetting[WmiDefinitions.WmiProperty.VirtualQuantity] = processorCount;
                ChangeVirtualMachineSetting(processorSetting);
                Logger.Debug("Virtual machine '{0}' processor count has been changed. New value {1}", VirtualMachine[WmiDefinitions.WmiProperty.Name], processorCount);
            }, processorSetting);
        }

        /// <summary>
        /// Stores the asset tag in the ChassisAssetTag property of the system settings and submits
        /// them through ModifySystemSettings.
        /// </summary>
        protected override void SetAssetTagInternal(string assetTag)
        {
            ManagementObject settingData = null;
            ManagementBaseObject parameters = null;
            ManagementBaseObject outParams = null;
            WithDispose(() =>
            {
                settingData = GetVirtualMachineSettingData();
                settingData[WmiDefinitions.WmiProperty.ChassisAssetTag] = assetTag;
                parameters =
                    HyperVWmiConnection.Wmi.GetMethodParameters(VirtualSystemManagementService, WmiDefinitions.VirtualSystemManagementServiceMethod.ModifySystemSettings);
                parameters[WmiDefinitions.WmiProperty.SystemSettings] = HyperVWmiConnection.Wmi.GetText(settingData, TextFormat.CimDtd20);
                outParams =
                    HyperVWmiConnection.Wmi.InvokeObject(VirtualSystemManagementService, WmiDefinitions.VirtualSystemManagementServiceMethod.ModifySystemSettings, parameters);
                Logger.Debug("Asset tag for the '{0}' machine has been changed.", VirtualMachine[WmiDefinitions.WmiProperty.Name]);
            }, settingData, parameters, outParams);
        }

        /// <summary>
        /// Forces the boot order to hard disk, CD-ROM, network adapter, floppy. The comparison is
        /// order-sensitive, so the same four devices in another order still trigger a rewrite,
        /// while an already correct order makes no WMI call.
        /// </summary>
        protected override void RearrangeBootOrderInternal(ManagementObject virtualMachine)
        {
            ManagementBaseObject parameters = null;
            ManagementObject settingData = null;
            ManagementBaseObject outParams = null;
            WithDispose(() =>
            {
                settingData = GetVirtualMachineSettingData(virtualMachine);
                // BootOrder is read from the settings of the machine passed in, which may be a
                // machine just created rather than the instance's VirtualMachine.
                var bootOrder = (ushort[])settingData[ WmiDefinitions.WmiProperty.BootOrder ];

                var properBootOrder = new[]
                {
                    (ushort) WmiDefinitions.BootDevice.HardDisk,
                    (ushort) WmiDefinitions.BootDevice.CdRom,
                    (ushort) WmiDefinitions.BootDevice.NetworkAdapter,
                    (ushort) WmiDefinitions.BootDevice.Floppy

                };

                if (bootOrder.SequenceEqual(properBootOrder))
                {
                    Logger.Debug("No need to sort the boot order of the virtual machine '{0}' ", virtualMachine[WmiDefinitions.WmiProperty.Name]);
                    // The return leaves only the lambda, so ModifySystemSettings is skipped for an
                    // order that is already correct.
                    return;
                }

                settingData[ WmiDefinitions.WmiProperty.BootOrder ] = properBootOrder;

                parameters =
                    HyperVWmiConnection.Wmi.GetMethodParameters(VirtualSystemManagementService, WmiDefinitions.VirtualSystemManagementServiceMethod.ModifySystemSettings);
                parameters[WmiDefinitions.WmiProperty.SystemSettings] = HyperVWmiConnection.Wmi.GetText(settingData, TextFormat.CimDtd20);
                outParams =
                    HyperVWmiConnection.Wmi.InvokeObject(VirtualSystemManagementService,
                        WmiDefinitions.VirtualSystemManagementServiceMethod.ModifySystemSettings, parameters);
                Logger.Debug("Boot order has been corrected for the virtual machine '{0}'", virtualMachine[WmiDefinitions.WmiProperty.Name]);
            }, parameters, settingData, outParams);
        }

        /// <summary>
        /// Creates a synthetic adapter on the current machine settings, then connects it only when
        /// a network name is given.
        /// </summary>
        protected override void AddNetworkAdapterInternal(string networkName)
        {
            ManagementObject networkAdapterSetting = null;
            ManagementObject syntheticAdapter = null;
            ManagementObject settingData = null;

            WithDispose(() =>
            {
                settingData = GetVirtualMachineSettingData();
                syntheticAdapter = CreateNetworkAdapter(settingData, out networkAdapterSetting);
                AttachAdaterToNetwork(networkName, syntheticAdapter, settingData, networkAdapterSetting);
            }, syntheticAdapter , networkAdapterSetting ,settingData );
        }

        /// <summary>
        /// Lists the ElementName of every virtual ethernet switch on the host, which is the name
        /// accepted by AddNetworkAdapterInternal.
        /// </summary>
        protected override IEnumerable<string> GetAvailableVirtualNetworksInternal()
        {
            string wmiQuery = string.Format(CultureInfo.InvariantCulture, "select * from {0}",
                WmiDefinitions.WmiObject.VirtualEthernetSwitch);
            return HyperVWmiConnection.Wmi.ExecuteQuery(wmiQuery, item => (string)item[WmiDefinitions.WmiProperty.ElementName]);
        }

        /// <summary>
        /// Adds one synthetic DVD drive to the first IDE controller that has a free slot in the
        /// cached records, and refuses when such a drive already exists. This method itself adds no
        /// entry to _virtualDisks.
        /// </summary>
        protected override ManagementDevice AddDvdDriveInternal()
        {
            if (GetDvdDrive(GetVirtualMachineDevices()) != null)
                throw new InvalidOperationException(SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.CannotAddDvdDriveAlreadyExists));

            ManagementBaseObject parameters = null;
            ManagementObject syntheticDisk = null;
            ManagementBaseObject outParams = null;
            ManagementObject dvdDrive = null;
            ManagementObject settingData = null;
            ManagementDevice result = null;
            WithDispose(() =>
            {
                // Throws when every IDE controller already holds MaxUnitsOnIdeController cached
                // entries, because IDE controllers are never created.
                ManagementDevice controller = GetStorageController(VirtualMachineStorageController.Ide);
                parameters = HyperVWmiConnection.Wmi.GetMethodParameters(VirtualSystemManagementService, WmiDefinitions.VirtualSystemManagementServiceMethod.AddResourceSettings);

                string[] resourceSettings = new string[1];
                settingData = GetVirtualMachineSettingData();
                var parametersDictionary = new Dictionary<string, object>
                {
                    {WmiDefinitions.WmiProperty.AffectedConfiguration, settingData.Path.Path}
                };
                // Starts from the host's default DVD drive allocation settings, then sets slot and
                // parent before serializing.
                syntheticDisk = HyperVWmiConnection.Wmi.GetResourceAllocationSettingDataDefault(
                    WmiDefinitions.ResourceType.DvdDrive, "Microsoft:Hyper-V:Synthetic DVD Drive", null);
                // FindDiskLocation returns the lowest unused location as text; with "0" already
                // used on that controller the drive goes to "1".
                syntheticDisk[WmiDefinitions.WmiProperty.AddressOnParent] =
                    FindDiskLocation(VirtualMachineStorageController.Ide, GetControllerNumber(controller.InstanceId));
                syntheticDisk[WmiDefinitions.WmiProperty.Parent] = controller.Path;
                resourceSettings[0] = HyperVWmiConnection.Wmi.GetText(syntheticDisk, TextFormat.CimDtd20);
                parametersDictionary[WmiDefinitions.WmiProperty.ResourceSettings] = resourceSettings;
                HyperVWmiConnection.Wmi.FillInvocationParameters(parameters, parametersDictionary);
                outParams = HyperVWmiConnection.Wmi.InvokeObject(VirtualSystemManagementService, WmiDefinitions.VirtualSystemManagementServiceMethod.AddResourceSettings, parameters);
                // ResultingResourceSettings holds object paths of the created resources; only the
                // first is used.
                var diskData = (string[])outParams[WmiDefinitions.WmiProperty.ResultingResourceSettings];

                // A null or empty result is reported as an internal error instead of an index
                // failure.
                if (diskData == null || !diskData.Any())
                    throw new InvalidOperationException(SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.CannotAddDvdDriveInternalError));
                Logger.Debug("Virtual machine '{0}' added a new DVD drive{1}", VirtualMachine[WmiDefinitions.WmiProperty.Name], diskData[0]);
                dvdDrive = new ManagementObject(diskData[0]);

                // Only path, instance id, address and parent are copied, which is what
                // AddIsoImageInternal reads from the drive.
                result = new ManagementDevice
                {
                    Path = dvdDrive.Path.Path,
                    InstanceId = (string)dvdDrive[WmiDefinitions.WmiProperty.InstanceId],
                    AddressOnParent = (string)dvdDrive[WmiDefinitions.WmiProperty.AddressOnParent],
                    Parent = (string)dvdDrive[WmiDefinitions.WmiProperty.Parent]
                };
            }, outParams, syntheticDisk, parameters, dvdDrive, settingData);

            return result;
        }

        /// <summary>
        /// Puts an ISO into the machine's DVD drive, creating a drive first when none exists; any
        /// ISO resource already under that drive is removed through WMI before Set-VMDvdDrive sets
        /// the new path.
        /// </summary>
        protected override void AddIsoImageInternal(string isoPath)
        {
            ManagementBaseObject parameters = null;
            ManagementObject settingData = null;
            ManagementBaseObject outParams = null;
            WithDispose(() =>
            {
                IEnumerable<ManagementDevice> devices = GetVirtualMachineDevices();
                // The device list is read once, before any drive is added; when a drive is created
                // its ManagementDevice comes from AddDvdDriveInternal.
                ManagementDevice dvdDrive = GetDvdDrive(devices) ?? AddDvdDriveInternal();

                // Remove ISO images
                ManagementDevice isoImage = devices.FirstOrDefault(device => device.ResourceType == WmiDefinitions.ResourceType.VirtualDiskOrIso &&
                                                                             device.ResourceSubtype == "Microsoft:Hyper-V:Virtual CD/DVD Disk" &&
                                                                             device.Parent == dvdDrive.Path);
                if (isoImage != null)
                {
                    parameters = HyperVWmiConnection.Wmi.GetMethodParameters(VirtualSystemManagementService,
                        WmiDefinitions.VirtualSystemManagementServiceMethod.AddResourceSettings);
                    settingData = GetVirtualMachineSettingData();
                    string[] resourceSettings = { isoImage.Path };
                    parameters = HyperVWmiConnection.Wmi.GetMethodParameters(VirtualSystemManagementService,
                        WmiDefinitions.VirtualSystemManagementServiceMethod.RemoveResourceSettings);
                    HyperVWmiConnection.Wmi.FillInvocationParameters(parameters,
                        new Dictionary<string, object>
                        {
                            {
                                WmiDefinitions.WmiProperty.AffectedConfiguration, settingData
                            },
                            {
                                WmiDefinitions.WmiProperty.ResourceSettings, resourceSettings
                            }
                        });
                    outParams =
                        HyperVWmiConnection.Wmi.InvokeObject(VirtualSystemManagementService,
                            WmiDefinitions.VirtualSystemManagementServiceMethod.RemoveResourceSettings, parameters);
                }

                // Add ISO image
                var newIso = new StorageControllerDisk
                             {
                                 ControllerType = GetStorageControllerType(dvdDrive.Parent),
                                 Number = GetControllerNumber(dvdDrive.InstanceId),
                                 Location = dvdDrive.AddressOnParent,
                                 Path = isoPath
                             };
                // The machine's Name is passed as the Get-VM id, and the ISO path is escaped for
                // the double-quoted argument.
                string script = string.Format(CultureInfo.InvariantCulture, SetDvdCmdlet, VirtualMachine[WmiDefinitions.WmiProperty.Name],
                    newIso.Number, newIso.Location, EscapeForDoubleQuotes(isoPath));
                ExecuteScript(script);

                // Adding to the list under the lock keeps concurrent attach, detach and ISO calls
                // from modifying the list at the same time; Value here may run the cmdlet queries
                // on first use.
                lock (_virtualDisks)
                {
                    _virtualDisks.Value.Add(newIso);
                }
                Logger.Debug("Virtual machine '{0}' attached ISO image '{1}' to {2} controller {3}/{4}", 
                    VirtualMachine[WmiDefinitions.WmiProperty.Name], isoPath, 
                    newIso.ControllerType, newIso.Number, newIso.Location);
            }, parameters, settingData, outParams);
        }

        /// <summary>
        /// Keeps only cached paths with a .vhd, .vhdx or .avhdx extension in any letter case, so
        /// ISOs and empty DVD entries drop out. The query is deferred and reads the cache when it
        /// is enumerated.
        /// </summary>
        protected override IEnumerable<string> GetVirtualDisksInternal()
        {
            IEnumerable<string> result = _virtualDisks.Value.Select(x => x.Path)
                .Where(x => AnyExtension(x, ".vhd", ".vhdx", ".avhdx"));
            return result;
        }

        /// <summary>
        /// For each attached disk, follows the ParentPath chain through Get-VHD until a disk with
        /// no parent is reached. Attached differencing disks and their intermediate parents go to
        /// Snapshots and the root becomes FullName. Each chain level costs one PowerShell process.
        /// </summary>
        protected override VirtualDiskWithSnapshotsCollection GetVirtualDisksWithSnapshotsInternal()
        {
            var result = new VirtualDiskWithSnapshotsCollection();
            string script = string.Format(CultureInfo.InvariantCulture, GetVhdPathCmdlet, VirtualMachine[WmiDefinitions.WmiProperty.Name]);
            string response = ExecuteScript(script);
            string[] responseLines = response.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            // Skip(2) drops the column header and its dashed underline, and only spaces are
            // trimmed from the remaining lines.
            var vhdPaths =
                responseLines.Skip(2).Select(l => l.Trim(new[] { ' ' })).ToList();
            foreach (string vhdPath in vhdPaths)
            {
                var hdd = new VirtualDiskWithSnapshots();

                script = string.Format(CultureInfo.InvariantCulture, GetVhdParentPathCmdlet, EscapeForSingleQuotes(vhdPath));
                response = ExecuteScript(script);
                responseLines = response.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                string hddPath =
                    responseLines.Skip(2).Select(l => l.Trim(new[] { ' ' })).FirstOrDefault();
                // An empty parent means the attached disk is itself a base disk, so it becomes
                // FullName with no snapshots.
                if (string.IsNullOrEmpty(hddPath))
                {
                    hdd.FullName = vhdPath;
                    result.Add(hdd);
                    continue;
                }
                    
                // Example: the machine uses c.avhdx whose parent is b.avhdx whose parent is
                // a.vhdx; Snapshots become c.avhdx then b.avhdx, and FullName becomes a.vhdx when
                // parent(a.vhdx) comes back empty.
                hdd.Snapshots.Add(vhdPath);
                while (!string.IsNullOrEmpty(hddPath))
                {
                    script = string.Format(CultureInfo.InvariantCulture, GetVhdParentPathCmdlet, EscapeForSingleQuotes(hddPath));
                    response = ExecuteScript(script);
                    responseLines = response.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                    string parentHddPath =
                        responseLines.Skip(2).Select(l => l.Trim(new[] { ' ' })).FirstOrDefault();
                    
                    if (string.IsNullOrEmpty(parentHddPath))
                    {
                        hdd.FullName = hddPath;
                        result.Add(hdd);
                        break;
                    }

                    hdd.Snapshots.Add(hddPath);
                    hddPath = parentHddPath;
                }
            }

            return result;
        }

        /// <summary>
        /// Attaches an existing disk file to a free slot on a controller of the requested type and
        /// records it in the cache. A failed cmdlet call leads to one clear-and-retry of the same
        /// slot; a second failure propagates and leaves the cache unchanged.
        /// </summary>
        protected override void AttachVirtualDiskInternal(string diskPath, VirtualMachineStorageController storageController)
        {
            if (!File.Exists(diskPath))
                throw new InvalidOperationException(
                    SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.FileDoesNotExist, diskPath));

            // Duplicate detection is case-insensitive and uses substring containment: a cached
            // "D:\VM\X.VHDX" matches a request for "d:\vm\x.vhdx".
            string pathToUpper = diskPath.ToUpperInvariant();

            if (_virtualDisks.Value.Any(x => x.Path.ToUpperInvariant().Contains(pathToUpper)))
            {
                throw new InvalidOperationException(SafeFormatter.Format(VirtualizationLocalization.Culture,
                    VirtualizationLocalization.DiskIsAlreadyAttachedTo, diskPath, Name));
            }

            // For SCSI this may create a new controller when every existing one has reached
            // MaxUnitsOnScsiController cached entries.
            ManagementDevice controller = GetStorageController(storageController);
            string controllerNumber = GetControllerNumber(controller.InstanceId);
            // Number and Location are kept as text, the same form in which the cmdlet output is
            // parsed, so later string comparisons against cached records line up.
            var diskToAttach = new StorageControllerDisk
                           {
                               ControllerType = storageController,
                               Number = controllerNumber,
                               Location = FindDiskLocation(storageController, controllerNumber),
                               Path = diskPath
                           };

            string script = string.Format(CultureInfo.InvariantCulture, AddVhdCmdlet,
                                          VirtualMachine[WmiDefinitions.WmiProperty.Name],
                                          diskToAttach.ControllerType, 
                                          diskToAttach.Number, 
                                          diskToAttach.Location,
                                          EscapeForDoubleQuotes(diskToAttach.Path));
            try
            {
                Logger.Debug("Adding VHD '{0}' to {1} controller {2}/{3}.", 
                    diskToAttach.Path, diskToAttach.ControllerType, diskToAttach.Number, diskToAttach.Location);

                ExecuteScript(script);
            }
            catch (AggregateException e)
            {
                Logger.ErrorException(e,
                    "Failed to attach VHD '{0}' to {1} controller {2}/{3}. This may indicate Microsoft issue https://support.microsoft.com/en-us/kb/2779204. " +
                    "Use the script to update group policy to avoid this issue.", diskPath, storageController, diskToAttach.Number, diskToAttach.Location);

                // The removal targets the chosen controller type, number and location, so whatever
                // is registered in that slot is cleared before the second add.
                string scriptRemove = string.Format(CultureInfo.InvariantCulture, RemoveVhdCmdlet,
                                          VirtualMachine[WmiDefinitions.WmiProperty.Name],
                                          diskToAttach.ControllerType,
                                          diskToAttach.Number,
                                          diskToAttach.Location);
                Logger.Debug("Try to clean this location and re-add VHD");
                
                ExecuteScript(scriptRemove);

                Logger.Debug("Location was cleaned successfully, try to add VHD again.");

                // The retry uses the same script, so a second failure escapes and the disk is not
                // recorded.
                ExecuteScript(script);
            }

            lock (_virtualDisks)
            {
                _virtualDisks.Value.Add(diskToAttach);
            }

            Logger.Debug("Virtual machine '{0}' attached VHD '{1}' to {2} controller {3}/{4}.", 
                VirtualMachine[WmiDefinitions.WmiProperty.Name], diskToAttach.Path,
                diskToAttach.ControllerType, diskToAttach.Number, diskToAttach.Location);
        }

        /// <summary>
        /// Finds the first cached record whose path contains the requested path ignoring case,
        /// removes that slot with Remove-VMHardDiskDrive, then drops the record. An unknown path
        /// throws before any cmdlet runs.
        /// </summary>
        protected override void DetachVirtualDiskInternal(string diskPath)
        {
            string pathToUpper = diskPath.ToUpperInvariant();

            StorageControllerDisk diskToDetach = _virtualDisks.Value.FirstOrDefault(x => x.Path.ToUpperInvariant().Contains(pathToUpper));
            if (diskToDetach == null)
                throw new InvalidOperationException(SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.VirtualHardDiskDoesnExist, diskPath));

            string script = string.Format(CultureInfo.InvariantCulture, RemoveVhdCmdlet,
                                          VirtualMachine[WmiDefinitions.WmiProperty.Name],
                                          diskToDetach.ControllerType, 
                                          diskToDetach.Number, 
                                          diskToDetach.Location);
            // The record is removed only after the cmdlet returns, so a failing removal keeps the
            // cache entry.
            ExecuteScript(script);

            lock (_virtualDisks)
            {
                // The record is searched again under the lock, so removal is skipped when another
                // call has already taken it out.
                if (_virtualDisks.Value.Contains(diskToDetach))
                {
                    _virtualDisks.Value.Remove(diskToDetach);
                }
            }

            Logger.Debug("Virtual machine '{0}' detached VHD '{1}' from {2} controller {3}/{4}.",
                    VirtualMachine[WmiDefinitions.WmiProperty.Name], diskToDetach.Path,
                    diskToDetach.ControllerType, diskToDetach.Number, diskToDetach.Location);
        }

        /// <summary>
        /// Counts settings objects of snapshot type whose identifiers match the machine's Name,
        /// using a WQL template from WmiDefinitions.
        /// </summary>
        protected override int GetSnapshotsCountInternal()
        {
            string query = string.Format(CultureInfo.InvariantCulture, WmiDefinitions.WqlQuery.WhereVirtualSystemIdentifiersAndVirtualSystemType, VirtualMachine[WmiDefinitions.WmiProperty.Name], WmiDefinitions.VirtualSystemSettingDataType.Snapshot);
            return HyperVWmiConnection.Wmi.CountObjects(query);
        }

        /// <summary>
        /// Adds or removes ExportingNotesTag in the first Notes entry and writes the settings back
        /// through ModifySystemSettings.
        /// </summary>
        protected override void SetExportNotesInternal(bool isExportActive)
        {
            ManagementBaseObject parameters = null;
            ManagementObject settingData = null;
            ManagementBaseObject outParams = null;
            WithDispose(() =>
            {
                settingData = GetVirtualMachineSettingData();

                // Only the first Notes entry carries the export tag. Adding is idempotent, and
                // removing strips every occurrence. A missing or empty Notes array is taken as one
                // empty entry.
                var notes = (string[])settingData[WmiDefinitions.WmiProperty.Notes];
                if (notes == null || notes.Length == 0)
                {
                    notes = new[] { string.Empty };
                }

                // Example: with notes[0] "abc", enabling gives "abc" followed by the tag, and
                // disabling "abc" plus the tag returns "abc".
                if (!isExportActive)
                {
                    notes[0] = notes[0].Replace(ExportingNotesTag, string.Empty);
                }
                else if (!notes[0].Contains(ExportingNotesTag))
                {
                    notes[0] = notes[0] + ExportingNotesTag;
                }

                settingData[WmiDefinitions.WmiProperty.Notes] = notes;

                parameters =
                    HyperVWmiConnection.Wmi.GetMethodParameters(VirtualSystemManagementService, WmiDefinitions.VirtualSystemManagementServiceMethod.ModifySystemSettings);
                parameters[WmiDefinitions.WmiProperty.SystemSettings] = HyperVWmiConnection.Wmi.GetText(settingData, TextFormat.CimDtd20);
                outParams =
                    HyperVWmiConnection.Wmi.InvokeObject(VirtualSystemManagementService,
                        WmiDefinitions.VirtualSystemManagementServiceMethod.ModifySystemSettings, parameters);
            }, parameters, settingData, outParams);
        }

        /// <summary>
        /// Any state other than Disabled blocks configuration changes; the localized message
        /// includes the name and the current state.
        /// </summary>
        protected override void ValidateVirtualMachineState(string name)
        {
            WmiDefinitions.VirtualMachineState currentState = GetVirtualMachineState();
            if (currentState != WmiDefinitions.VirtualMachineState.Disabled)
            {
                throw new VirtualMachineIsOnlineException(SafeFormatter.Format(
                    VirtualizationLocalization.Culture,
                    VirtualizationLocalization.VirtualMachineDoesntSupportChangingConfiguration,
                          name, 
                          currentState));
            }
        }

        /// <summary>
        /// Returns the first synthetic DVD drive in device order, or null when there is none.
        /// </summary>
        protected static ManagementDevice GetDvdDrive(IEnumerable<ManagementDevice> devices)
        {
            IEnumerable<ManagementDevice> dvdDevices = devices.Where(device => device.ResourceType == WmiDefinitions.ResourceType.DvdDrive &&
                                                                               device.ResourceSubtype ==
                                                                               "Microsoft:Hyper-V:Synthetic DVD Drive");
            return dvdDevices.FirstOrDefault();
        }

        /// <summary>
        /// Picks a controller of the given type that still has room according to the cached slot
        /// records. A negative-one index accepts any controller, while another index also requires
        /// the controller's ElementName to contain that number as text. With no match, SCSI gets a
        /// new controller and IDE throws; an unknown controller type throws before any device is
        /// read.
        /// </summary>
        protected virtual ManagementDevice GetStorageController(VirtualMachineStorageController storageController, int controllerIndex = -1)
        {
            ushort resourceType;
            string resourceSubType;
            uint maxUnitsControlled;
            switch (storageController)
            {
                case VirtualMachineStorageController.Ide:
                    resourceType = WmiDefinitions.ResourceType.IdeController;
                    resourceSubType = WmiDefinitions.ResourceSubtype.EmulatedIdeControllerMsType;
                    // Capacity is counted from _virtualDisks, not from live WMI data, so records
                    // added outside this class are only seen after the cache is rebuilt.
                    maxUnitsControlled = MaxUnitsOnIdeController;
                    break;
                case VirtualMachineStorageController.Scsi:
                    resourceType = WmiDefinitions.ResourceType.ScsiController;
                    resourceSubType = WmiDefinitions.ResourceSubtype.SyntheticScsiControllerMsType;
                    maxUnitsControlled = MaxUnitsOnScsiController;
                    break;
                default:
                    throw new InvalidOperationException(SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.StorageControllerTypeHasUnsupportedValue, storageController.ToString().ToUpperInvariant()));
            }

            IEnumerable<ManagementDevice> devices = GetVirtualMachineDevices();

            IEnumerable<ManagementDevice> controllers = devices.Where(device => device.ResourceType == resourceType && device.ResourceSubtype == resourceSubType);

            // The index test is a substring match, so index 1 also accepts a controller whose name
            // contains 10 or 11.
            Func<ManagementDevice, bool> predicate = device => 
                    controllerIndex == -1 ? 
                    _virtualDisks.Value.Count(x => x.ControllerType == storageController && x.Number == GetControllerNumber(device.InstanceId)) < maxUnitsControlled :
                    (_virtualDisks.Value.Count(x => x.ControllerType == storageController && x.Number == GetControllerNumber(device.InstanceId)) < maxUnitsControlled) && 
                    device.ElementName.Contains(controllerIndex.ToString(CultureInfo.InvariantCulture));

            ManagementDevice result = controllers.FirstOrDefault(predicate);
            if (result == null)
            {
                switch (storageController)
                {
                    case VirtualMachineStorageController.Scsi:
                        // A newly created controller has no cached records, so it always has room
                        // for the disk being placed.
                        result = CreateScsiController();
                        break;
                    case VirtualMachineStorageController.Ide:
                        throw new InvalidOperationException(
                            SafeFormatter.Format(VirtualizationLocalization.Culture,
                                VirtualizationLocalization.NoAvailableControllersHaveBeenFoundInVirtualMachine,
                                storageController, Name));
                }
            }
            return result;
        }

        /// <summary>
        /// Compares Path.GetExtension ordinally ignoring case, so "disk.VHDX" matches ".vhdx"; a
        /// path without an extension gives an empty string and returns false.
        /// </summary>
        private static bool AnyExtension(string path, params string[] extensions)
        {
            foreach (string extension in extensions)
            {
                if (string.Equals(Path.GetExtension(path), extension, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Adds a default SCSI controller through AddResourceSettings on the current machine
        /// settings. The returned ManagementDevice carries only Path and InstanceId, which is what
        /// GetStorageController's callers read from it.
        /// </summary>
        private ManagementDevice CreateScsiController()
        {
            ManagementObject controller = null;
            ManagementObject scsiController = null;
            ManagementBaseObject parameters = null;
            ManagementBaseObject outParams = null;
            ManagementObject settingData = null;
            ManagementDevice result = null;
            WithDispose(() =>
            {
                scsiController = HyperVWmiConnection.Wmi.GetResourceAllocationSettingDataDefault(
                    WmiDefinitions.ResourceType.ScsiController, null, null);
                parameters = HyperVWmiConnection.Wmi.GetMethodParameters(VirtualSystemManagementService, WmiDefinitions.VirtualSystemManagementServiceMethod.AddResourceSettings);
                string[] resourceSettings = {HyperVWmiConnection.Wmi.GetText(scsiController, TextFormat.CimDtd20)};
                settingData = GetVirtualMachineSettingData();
                HyperVWmiConnection.Wmi.FillInvocationParameters(parameters, new Dictionary<string, object>
                {
                    {WmiDefinitions.WmiProperty.AffectedConfiguration, settingData.Path.Path},
                    {WmiDefinitions.WmiProperty.ResourceSettings, resourceSettings}
                });

                outParams =
                    HyperVWmiConnection.Wmi.InvokeObject(VirtualSystemManagementService,
                        WmiDefinitions.VirtualSystemManagementServiceMethod.AddResourceSettings, parameters);
                var diskData = (string[]) outParams[WmiDefinitions.WmiProperty.ResultingResourceSettings];
                // The first resulting settings path identifies the new controller; its InstanceId
                // supplies the controller number through GetControllerNumber.
                controller = new ManagementObject(diskData[0]);
                result = new ManagementDevice
                    {
                        Path = controller.Path.Path,
                        InstanceId = (string)controller[WmiDefinitions.WmiProperty.InstanceId]
                    };
            }, outParams, parameters, scsiController, controller, settingData);
            return result;
        }

        /// <summary>
        /// Builds the slot cache by running the hard disk and DVD queries, joining their outputs,
        /// splitting into lines and keeping only lines DiskInfoRegex matches; header and dash lines
        /// drop out.
        /// </summary>
        private IList<StorageControllerDisk> GetStorageControllerDisks()
        {
            string scriptVhd = string.Format(CultureInfo.InvariantCulture, GetVhdCmdlet,
                                       VirtualMachine[WmiDefinitions.WmiProperty.Name]);
            string scriptDvd = string.Format(CultureInfo.InvariantCulture, GetDvdCmdlet,
                                       VirtualMachine[WmiDefinitions.WmiProperty.Name]);
            // Hard disk records come first, so FirstOrDefault lookups on the cache see disks
            // before DVD entries.
            string result = ExecuteScript(scriptVhd) + ExecuteScript(scriptDvd);

            string[] responseLines = result.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);

            List<StorageControllerDisk> diskList = responseLines.Select(line => Regex.Match(line, DiskInfoRegex, RegexOptions.Compiled))
                .Where(match => match.Success)
                .Select(match => new StorageControllerDisk
                {
                    ControllerType = match.Groups["Ctrl"].Value == 
                    VirtualMachineStorageController.Ide.ToString().ToUpper(CultureInfo.InvariantCulture)
                            ? VirtualMachineStorageController.Ide
                            : VirtualMachineStorageController.Scsi,
                    Number = match.Groups["Num"].Value,
                    Location = match.Groups["Loc"].Value,
                    Path = match.Groups["Path"].Value,
                }).ToList();
            return diskList;
        }

        /// <summary>
        /// Returns the controller number as text, or an empty string for an id the pattern does not
        /// match; an empty string never equals a parsed Number, because those always contain
        /// digits.
        /// </summary>
        protected static string GetControllerNumber(string instanceId)
        {
            Match match = Regex.Match(instanceId, InstanceIdRegex,
                                              RegexOptions.IgnoreCase | RegexOptions.Compiled);
            return match.Success ? match.Groups[1].Value : string.Empty;
        }

        /// <summary>
        /// Runs one command line through PowerShell with no parameters and CancellationToken.None,
        /// so the instance's cancellation token does not stop a running script. Returns the raw
        /// output text.
        /// </summary>
        private static string ExecuteScript(string script)
        {
            Logger.Debug("PS script '{0}' executing", script);
            string result = PowerShell.RunPowerShellScript(script, new Dictionary<string, object>(), false,
                                                           CancellationToken.None);
            Logger.Debug(string.IsNullOrWhiteSpace(result)
                             ? "PS script executed successfully."
                             : "PS script executed successfully with the following result '{0}'", result);
            return result;
        }

        /// <summary>
        /// Doubling a single quote is how PowerShell escapes it inside a single-quoted string:
        /// C:\a'b.vhdx becomes C:\a''b.vhdx; null stays null.
        /// </summary>
        private static string EscapeForSingleQuotes(string value)
        {
            return value?.Replace("'", "''");
        }

        private static string EscapeForDoubleQuotes(string value)
        {
            // Backticks are doubled first so the backticks added for $ and double quotes are not
            // doubled again: a$b"c becomes a`$b`"c.
            return value?.Replace("`", "``").Replace("$", "`$").Replace("\"", "`\"");
        }

        /// <summary>
        /// Returns, as text, the lowest location from 0 up to the controller limit that no cached
        /// record on that controller uses. The limit is MaxUnitsOnIdeController for IDE and 256
        /// otherwise. Example: locations "0" and "2" used gives "1". When all are used it throws.
        /// </summary>
        private string FindDiskLocation(VirtualMachineStorageController controllerType, string controllerNumber)
        {
            uint maxLevel = controllerType == VirtualMachineStorageController.Ide ? MaxUnitsOnIdeController : 256u;

            List<string> locationsInController =
                _virtualDisks.Value.Where(x => x.ControllerType == controllerType && x.Number == controllerNumber)
                                   .Select(x => x.Location).ToList();

            for (int i = 0; i < maxLevel; i++)
            {
                if (!locationsInController.Contains(i.ToString(CultureInfo.InvariantCulture)))
                {
                    return i.ToString(CultureInfo.InvariantCulture);
                }
            }
            throw new InvalidOperationException(
                SafeFormatter.Format(VirtualizationLocalization.Culture,
                    VirtualizationLocalization.DisksLimitHasBeenReachedOnControllerVirtualMachine,
                    controllerType, Name));
        }

        /// <summary>
        /// Submits a single serialized resource setting through ModifyResourceSettings and logs it
        /// at trace level.
        /// </summary>
        private void ChangeVirtualMachineSetting(ManagementObject setting)
        {
            ManagementBaseObject parameters = null;
            ManagementBaseObject outParams = null;
            WithDispose(() =>
            {
                var resourceSettings = new string[1];
                resourceSettings[0] = HyperVWmiConnection.Wmi.GetText(setting, TextFormat.CimDtd20);

                parameters =
                    HyperVWmiConnection.Wmi.GetMethodParameters(VirtualSystemManagementService, WmiDefinitions.VirtualSystemManagementServiceMethod.ModifyResourceSettings);
                HyperVWmiConnection.Wmi.FillInvocationParameters(parameters,
                    new Dictionary<string, object> { { WmiDefinitions.WmiProperty.ResourceSettings, resourceSettings } });

                outParams = HyperVWmiConnection.Wmi.InvokeObject(VirtualSystemManagementService, WmiDefinitions.VirtualSystemManagementServiceMethod.ModifyResourceSettings, parameters);
                Logger.Trace("Virtual machine '{0}' setting '{1}' was changed", VirtualMachine[WmiDefinitions.WmiProperty.Name], resourceSettings[0]);
            }, parameters, outParams);
        }

        /// <summary>
        /// Order matters: snapshots are destroyed before storage and adapters are stripped from the
        /// planned system.
        /// </summary>
        private void RemoveMissingComponnentsFromConfiguration(ManagementObject plannedVirtualMachine)
        {
            RemoveSnapshots(plannedVirtualMachine);
            RemoveVirtualDisks(plannedVirtualMachine);
            RemoveNetworkAdapters(plannedVirtualMachine);
        }

        /// <summary>
        /// Removes every synthetic ethernet port settings object related to the machine's settings;
        /// the removal flag is not needed here.
        /// </summary>
        private void RemoveNetworkAdapters(ManagementObject plannedVirtualMachine)
        {
            ManagementObject plannedVirtualMachineSettingData =
                GetVirtualMachineSettingData(plannedVirtualMachine);

            ManagementObjectCollection networkAdapters = plannedVirtualMachineSettingData.GetRelated(
                WmiDefinitions.WmiObject.SyntheticEthernetPortSettingData);

            bool temp;
            RemoveResourceSettings(networkAdapters, out temp);
        }

        /// <summary>
        /// Removes the storage allocations related to the settings first. Only when something was
        /// removed does it read each allocation's Parent, the drive holding the disk, and remove
        /// those drives in a second call.
        /// </summary>
        private void RemoveVirtualDisks(ManagementObject plannedVirtualMachine)
        {
            ManagementObject plannedVirtualMachineSettingData =
                GetVirtualMachineSettingData(plannedVirtualMachine);
            ManagementObjectCollection storageAllocationSettingData = plannedVirtualMachineSettingData.GetRelated(
                WmiDefinitions.WmiObject.StorageAllocationSettingData);
            
            bool isAnyManagementObjectRemoved;
            RemoveResourceSettings(storageAllocationSettingData, out isAnyManagementObjectRemoved);

            if (!isAnyManagementObjectRemoved)
            {
                return;
            }

            List<string> virtualDiskPaths = new List<string>();

            foreach (System.Management.ManagementBaseObject managementBaseObject in storageAllocationSettingData)
            {
                var storageAllocation = (ManagementObject)managementBaseObject;
                using (ManagementObject virtualDisk = new ManagementObject((string)storageAllocation[WmiDefinitions.WmiProperty.Parent]))
                {
                    virtualDiskPaths.Add(virtualDisk.Path.Path);
                }
            }

            if (!virtualDiskPaths.Any())
            {
                return;
            }

            using (ManagementBaseObject parameters = VirtualSystemManagementService.GetMethodParameters(WmiDefinitions.VirtualSystemManagementServiceMethod.RemoveResourceSettings))
            {
                HyperVWmiConnection.Wmi.FillInvocationParameters(parameters,
                    new Dictionary<string, object> { { WmiDefinitions.WmiProperty.ResourceSettings, virtualDiskPaths.ToArray() } });
                HyperVWmiConnection.Wmi.InvokeObject(VirtualSystemManagementService, WmiDefinitions.VirtualSystemManagementServiceMethod.RemoveResourceSettings, parameters);
            }
        }

        /// <summary>
        /// Gathers the paths of all objects and removes them in one RemoveResourceSettings call. An
        /// empty collection makes no call and leaves the flag false; the flag turns true only after
        /// the call returns.
        /// </summary>
        private void RemoveResourceSettings(ManagementObjectCollection objects, out bool isAnyManagementObjectRemoved)
        {
            isAnyManagementObjectRemoved = false;
            List<string> resourceSettings = new List<string>();
            foreach (System.Management.ManagementBaseObject managementBaseObject in objects)
            {
                var managementObject = (ManagementObject)managementBaseObject;
                resourceSettings.Add(managementObject.Path.Path);
            }

            if (!resourceSettings.Any())
            {
                return;
            }

            using (ManagementBaseObject parameters = VirtualSystemManagementService.GetMethodParameters(WmiDefinitions.VirtualSystemManagementServiceMethod.RemoveResourceSettings))
            {
                HyperVWmiConnection.Wmi.FillInvocationParameters(parameters,
                                                                 new Dictionary<string, object>
                                                                 {
                                                                     {WmiDefinitions.WmiProperty.ResourceSettings, resourceSettings.ToArray()}
                                                                 });
                HyperVWmiConnection.Wmi.InvokeObject(VirtualSystemManagementService,
                                                     WmiDefinitions.VirtualSystemManagementServiceMethod.RemoveResourceSettings,
                                                     parameters);
            }

            isAnyManagementObjectRemoved = true;
        }

        /// <summary>
        /// Finds the machine's snapshots through the SnapshotOfVirtualSystem association and
        /// destroys each with its own DestroySnapshot call on the host snapshot service.
        /// </summary>
        private void RemoveSnapshots(ManagementObject plannedVirtualMachine)
        {
            ManagementObjectCollection plannedVirtualMachineSnapshots = plannedVirtualMachine.GetRelated(
                WmiDefinitions.WmiObject.VirtualSystemSettingData, WmiDefinitions.WmiObject.SnapshotOfVirtualSystem);
            using (ManagementObject snapshotService = HyperVWmiConnection.Wmi.FindManagementObject(WmiDefinitions.WmiObject.VirtualSystemSnapshotService))
            {
                ManagementObject currentSnapshot = null;
                foreach (System.Management.ManagementBaseObject snapshotBaseObject in plannedVirtualMachineSnapshots)
                {
                    currentSnapshot = (ManagementObject) snapshotBaseObject;
                    if (currentSnapshot == null)
                    {
                        return;
                    }

                    ManagementBaseObject parameters = null;
                    ManagementBaseObject outParams = null;
                    WithDispose(() =>
                    {
                        parameters = snapshotService.GetMethodParameters(WmiDefinitions.VirtualSystemSnapshotServiceMethod.DestroySnapshot);
                        HyperVWmiConnection.Wmi.FillInvocationParameters(parameters,
                            new Dictionary<string, object> { { WmiDefinitions.WmiProperty.AffectedSnapshot, currentSnapshot.Path.Path } });
                        outParams = HyperVWmiConnection.Wmi.InvokeObject(snapshotService, WmiDefinitions.VirtualSystemSnapshotServiceMethod.DestroySnapshot, parameters);
                    }, parameters, outParams);
                }
            }
        }

        /// <summary>
        /// Calls RealizePlannedSystem and finds the resulting computer system through the job's
        /// AffectedJobElement association; the result is null when the job lists none.
        /// </summary>
        private ManagementObject RealizePlannedVirtualMachine(ManagementObject plannedVirtualMachine)
        {
            ManagementBaseObject parameters = null;
            ManagementObject virtualMachine = null;
            ManagementBaseObject outputParameters = null;
            ManagementObject job = null;
            WithDispose(() =>
            {
                parameters = VirtualSystemManagementService.GetMethodParameters(WmiDefinitions.VirtualSystemManagementServiceMethod.RealizePlannedSystem);
                parameters[WmiDefinitions.WmiProperty.PlannedSystem] = plannedVirtualMachine.Path;

                outputParameters = HyperVWmiConnection.Wmi.InvokeObject(VirtualSystemManagementService,
                    WmiDefinitions.VirtualSystemManagementServiceMethod.RealizePlannedSystem, parameters);

                job = new ManagementObject((string)outputParameters[WmiDefinitions.WmiProperty.Job]);
                ManagementObjectCollection cimObjects =
                    job.GetRelated(
                    "Msvm_ComputerSystem",
                    WmiDefinitions.WmiObject.AffectedJobElement);

                virtualMachine = cimObjects.GetFirstOrDefaultObjectFromCollection();
            }, parameters, outputParameters, job);

            return virtualMachine;
        }

        /// <summary>
        /// Runs ValidatePlannedSystem on the planned machine; the output parameters are not read
        /// here.
        /// </summary>
        private void ValidateImportedVirtualMachine(ManagementObject plannedVirtualMachine)
        {
            ManagementBaseObject parameters = null;
            WithDispose(() =>
            {
                parameters = VirtualSystemManagementService.GetMethodParameters(WmiDefinitions.VirtualSystemManagementServiceMethod.ValidatePlannedSystem);
                parameters[WmiDefinitions.WmiProperty.PlannedSystem] = plannedVirtualMachine.Path;

                HyperVWmiConnection.Wmi.InvokeObject(VirtualSystemManagementService, WmiDefinitions.VirtualSystemManagementServiceMethod.ValidatePlannedSystem, parameters);
            }, parameters);
        }

        /// <summary>
        /// Points both data roots of the planned machine at location and applies them through
        /// ModifySystemSettings, so realized files land beside the copied configuration.
        /// </summary>
        private void UpdateVirtualMachineLocation(ManagementObject plannedVirtualMachine, string location)
        {
            ManagementObject plannedVirtualMachineSettingData = GetVirtualMachineSettingData(plannedVirtualMachine);
            plannedVirtualMachineSettingData["SnapshotDataRoot"] = location;
            plannedVirtualMachineSettingData[WmiDefinitions.WmiProperty.ConfigurationDataRoot] = location;

            using (ManagementBaseObject parameters = HyperVWmiConnection.Wmi.GetMethodParameters(VirtualSystemManagementService, WmiDefinitions.VirtualSystemManagementServiceMethod.ModifySystemSettings))
            {
                HyperVWmiConnection.Wmi.FillInvocationParameters(parameters,
                    new Dictionary<string, object> { { WmiDefinitions.WmiProperty.SystemSettings, plannedVirtualMachineSettingData } });
                HyperVWmiConnection.Wmi.InvokeMethod(VirtualSystemManagementService, WmiDefinitions.VirtualSystemManagementServiceMethod.ModifySystemSettings, parameters);
            }
        }

        /// <summary>
        /// Imports through Compare-VM and binds the printed GUID to a planned system object in the
        /// connection's scope. Any failure, including output that is not a GUID, is logged with the
        /// raw output and rethrown unchanged.
        /// </summary>
        private ManagementObject ImportVirtualMachine(string configFilePath)
        {
            Logger.Debug("Importing virtual machine from configuration file '{0}'", configFilePath);
            string script = string.Format(CultureInfo.InvariantCulture, GetPlannedVMGuidCmdlet, EscapeForSingleQuotes(configFilePath));
            string result = String.Empty;
            try
            {
                result = ExecuteScript(script);
                string outputVmGuid = string.Format(CultureInfo.InvariantCulture, PlannedComputerSystemPathTemplate, Guid.Parse(result));

                // The infinite timeout and amended qualifiers apply when the object is fetched
                // from WMI.
                var plannedVirtualMachine = new ManagementObject(HyperVWmiConnection.Wmi.Scope, new ManagementPath(outputVmGuid),
                    new ObjectGetOptions { Timeout = TimeSpan.MaxValue, UseAmendedQualifiers = true });
                return plannedVirtualMachine;
            }
            catch (Exception e)
            { 
                Logger.DebugException(e , "Failed to import VM with result '{0}'", result);
                throw;
            }
        }

        /// <summary>
        /// Copies each file into location under its own file name unless the source does not exist
        /// or already is that target, compared ignoring case. File.Copy does not overwrite, so an
        /// existing target throws.
        /// </summary>
        private static void WriteConfigurationFilesTemplateToDisk(string location, VirtualMachineConfigurationFileCollection configurationFiles)
        {
            IEnumerable<HyperVVirtualMachineConfigurationFile> hyperVConfigurationFiles = configurationFiles.Cast<HyperVVirtualMachineConfigurationFile>();
            hyperVConfigurationFiles.ForEach(file =>
            {
                Logger.Debug("Writing configuration file template '{0}' to disk", file.FileName);
                string filePath = Path.Combine(location, Path.GetFileName(file.FileName));
                if (File.Exists(file.FileName) && string.Compare(file.FileName, filePath, StringComparison.OrdinalIgnoreCase) !=0)
                {
                    File.Copy(file.FileName, filePath);
                }
            });
        }
        /// <summary>
        /// Deletes the file of each name from location whether or not it was copied there,
        /// including a source that already lived in location.
        /// </summary>
        private static void RemoveConfigurationFilesTemplateFromDisk(string location, VirtualMachineConfigurationFileCollection configurationFiles)
        {
            IEnumerable<HyperVVirtualMachineConfigurationFile> hyperVConfigurationFiles = configurationFiles.Cast<HyperVVirtualMachineConfigurationFile>();
            hyperVConfigurationFiles.ForEach(file =>
            {
                string filePath = Path.Combine(location, Path.GetFileName(file.FileName));
                Logger.Debug("Removing configuration file template '{0}' from disk", filePath);
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
            });
        }

        /// <summary>
        /// A blank network name leaves the new adapter unconnected and only logs; otherwise the
        /// helper connects it to the named switch.
        /// </summary>
        private void AttachAdaterToNetwork(string networkName, ManagementObject syntheticAdapter,
            ManagementObject virtualSystemSettingData, ManagementObject networkAdapterSetting)
        {
            if (!string.IsNullOrWhiteSpace(networkName))
            {
                HyperVHelper.AttachAdapterToNetwork(HyperVWmiConnection, networkName, syntheticAdapter, virtualSystemSettingData);
                Logger.Debug("Virtual machine '{0}' added network adapter {1} and connected it to {2}",
                             VirtualMachine[WmiDefinitions.WmiProperty.Name],
                             networkAdapterSetting[WmiDefinitions.WmiProperty.ElementName], networkName);
            }
            else
                Logger.Debug("Virtual machine '{0}' added network adapter {1} with no connection",
                             VirtualMachine[WmiDefinitions.WmiProperty.Name],
                             networkAdapterSetting[WmiDefinitions.WmiProperty.ElementName]);
        }

        /// <summary>
        /// Looks up the device at the given path; an IDE controller type maps to Ide and every
        /// other type to Scsi, and an unknown path throws.
        /// </summary>
        private VirtualMachineStorageController GetStorageControllerType(string storageControllerPath)
        {
            ManagementDevice controller =
                GetVirtualMachineDevices().FirstOrDefault(device => device.Path == storageControllerPath);

            if (controller == null)
                throw new InvalidOperationException(SafeFormatter.Format(
                    VirtualizationLocalization.Culture, VirtualizationLocalization.CouldNotFindStorageController,
                    storageControllerPath, Name));

            return controller.ResourceType == WmiDefinitions.ResourceType.IdeController
                       ? VirtualMachineStorageController.Ide
                       : VirtualMachineStorageController.Scsi;
        }

        /// <summary>
        /// Does nothing when checkpoints are disabled or the WMI protocol is older than Version4;
        /// otherwise writes the requested UserSnapshotType into the planned system's settings.
        /// </summary>
        private void RestoreCheckpointConfiguration(ManagementObject plannedVirtualMachine,
            UserSnapshotType configurationSnapshotsType)
        {
            if (configurationSnapshotsType == UserSnapshotType.Disabled || HyperVWmiConnection.Version < HyperVWmiProtocolVersion.Version4)
            {
                return;
            }

            ManagementObject plannedVirtualMachineSettingData =
                GetVirtualMachineSettingData(plannedVirtualMachine);

            // The enum value is stored as its ushort number.
            plannedVirtualMachineSettingData[WmiDefinitions.WmiProperty.UserSnapshotType] =
                (ushort)configurationSnapshotsType;

            using (ManagementBaseObject parameters =
                HyperVWmiConnection.Wmi.GetMethodParameters(VirtualSystemManagementService,
                                                            WmiDefinitions.VirtualSystemManagementServiceMethod
                                                                          .ModifySystemSettings))
            {
                HyperVWmiConnection.Wmi.FillInvocationParameters(parameters,
                                                                 new Dictionary<string, object>
                                                                     {
                                                                         {
                                                                             WmiDefinitions.WmiProperty.SystemSettings,
                                                                             plannedVirtualMachineSettingData
                                                                         }
                                                                     });

                HyperVWmiConnection.Wmi.InvokeMethod(VirtualSystemManagementService,
                                                     WmiDefinitions.VirtualSystemManagementServiceMethod
                                                                   .ModifySystemSettings,
                                                     parameters);
            }
        }

        private static readonly ILogger Logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Adds one synthetic adapter with no network connection to the given machine; used for
        /// planned systems of configuration version 5.0.
        /// </summary>
        private void AddDefaultNetworkConfiguration(ManagementObject virtualMachine)
        {
            ManagementObject networkAdapterSetting = null;
            ManagementObject syntheticAdapter = null;
            ManagementObject settingData = null;

            WithDispose(() =>
            {
                settingData = GetVirtualMachineSettingData(virtualMachine);
                syntheticAdapter = CreateNetworkAdapter(settingData, out networkAdapterSetting);
            }, syntheticAdapter, networkAdapterSetting, settingData);
        }


        /// <summary>
        /// Adds a synthetic ethernet adapter with a dynamic MAC to the given settings and returns
        /// the created port. The default settings object is handed back through adapterSetting for
        /// logging by callers. Throws when the call returns nothing or no adapter can be found.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "Don't need to dispose return value")]
        private ManagementObject CreateNetworkAdapter(ManagementObject settingData, out ManagementObject adapterSetting)
        {
            // The doubled braces in the format produce the GUID wrapped in single braces.
            var virtualSystemId = string.Format(CultureInfo.InvariantCulture, "{{{0}}}", Guid.NewGuid());
            ManagementObject syntheticAdapter = null;
            
            adapterSetting =
                HyperVWmiConnection.Wmi.GetResourceAllocationSettingDataDefault(WmiDefinitions.ResourceType.EthernetPort,
                                                                                WmiDefinitions.ResourceSubtype.SyntheticEthernetPortMsType,
                                                                                null);
            adapterSetting[WmiDefinitions.WmiProperty.ElementName] = VirtualizationLocalization.DefaultNetworkAdapterName;
            adapterSetting[WmiDefinitions.WmiProperty.VirtualSystemIdentifiers] = new[] { virtualSystemId };
            adapterSetting[WmiDefinitions.WmiProperty.StaticMacAddress] = false;
            
            string[] resourceSettings = { HyperVWmiConnection.Wmi.GetText(adapterSetting, TextFormat.CimDtd20) };

            using (ManagementBaseObject parameters = HyperVWmiConnection.Wmi.GetMethodParameters(VirtualSystemManagementService, WmiDefinitions.VirtualSystemManagementServiceMethod.AddResourceSettings))
            {
                HyperVWmiConnection.Wmi.FillInvocationParameters(parameters,
                    new Dictionary<string, object>
                    {
                        {WmiDefinitions.WmiProperty.AffectedConfiguration, settingData.Path.Path},
                        {WmiDefinitions.WmiProperty.ResourceSettings, resourceSettings}
                    });
                using (ManagementBaseObject outParams = HyperVWmiConnection.Wmi.InvokeObject(VirtualSystemManagementService, WmiDefinitions.VirtualSystemManagementServiceMethod.AddResourceSettings, parameters))
                {
                    if (outParams == null)
                    {
                        Logger.Error("Unable to add network adapter {0} connection {1} to virtual machine '{2}'",
                            adapterSetting[WmiDefinitions.WmiProperty.ElementName], adapterSetting[WmiDefinitions.WmiProperty.Connection],
                            VirtualMachine[WmiDefinitions.WmiProperty.Name]);
                        throw new InvalidOperationException(SafeFormatter.Format(
                            VirtualizationLocalization.Culture, VirtualizationLocalization.UnableToAddNetworkAdapter,
                            adapterSetting[WmiDefinitions.WmiProperty.ElementName], adapterSetting[WmiDefinitions.WmiProperty.Connection],
                            VirtualMachine[WmiDefinitions.WmiProperty.Name]));
                    }

                    // When ResultingResourceSettings is present its first path is the new adapter,
                    // and Get loads its properties.
                    if (outParams[WmiDefinitions.WmiProperty.ResultingResourceSettings] != null)
                    {
                        syntheticAdapter =
                            new ManagementObject(
                                ((string[]) outParams[WmiDefinitions.WmiProperty.ResultingResourceSettings])[0]);
                        syntheticAdapter.Get();
                    }
                    // otherwise we have to get it from the job
                    else
                    {
                        // Otherwise the adapter is taken as the first element the returned job
                        // lists under AffectedJobElement.
                        using (var jobObject = new ManagementObject((string)outParams[WmiDefinitions.WmiProperty.Job]))
                        {
                            foreach (System.Management.ManagementBaseObject managementBaseObject in jobObject.GetRelated((string)null, WmiDefinitions.WmiObject.AffectedJobElement))
                            {
                                syntheticAdapter = (ManagementObject) managementBaseObject;
                                break;
                            }
                        }
                    }
                }
            }

            if (syntheticAdapter == null)
            {
                Logger.Error("Network adapter {0} connection {1} was not added to virtual machine '{2}'",
                             adapterSetting[WmiDefinitions.WmiProperty.ElementName], adapterSetting[WmiDefinitions.WmiProperty.Connection], VirtualMachine[WmiDefinitions.WmiProperty.Name]);
                throw new InvalidOperationException(SafeFormatter.Format(
                    VirtualizationLocalization.Culture, VirtualizationLocalization.UnableToAddNetworkAdapter,
                    adapterSetting[WmiDefinitions.WmiProperty.ElementName], adapterSetting[WmiDefinitions.WmiProperty.Connection],
                    VirtualMachine[WmiDefinitions.WmiProperty.Name]));
            }

            return syntheticAdapter;
        }

        /// <summary>
        /// Reads Version from the machine's settings and compares it as text ignoring case, so
        /// "5.0" matches only that exact text; the settings object is disposed on return.
        /// </summary>
        private static bool EqualsToConfigVersion(ManagementObject plannedVirtualMachine, string expectedVersion)
        {
            using (ManagementObject plannedVirtualMachineSettingData = GetVirtualMachineSettingData(plannedVirtualMachine))
            {
                string version = plannedVirtualMachineSettingData[WmiDefinitions.WmiProperty.Version].ToString();
                return string.Equals(version, expectedVersion, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
