/*
 * Drives a Hyper-V virtual machine through WMI calls on the virtual system management service.
 * Each operation fetches a method parameter object, fills it, and invokes a method such as
 * DefineVirtualSystem, ModifyVirtualSystem, ModifyVirtualSystemResources,
 * AddVirtualSystemResources or RemoveVirtualSystemResources. Settings and new resources travel as
 * text serialized in the CIM DTD 2.0 format, and created resources come back as WMI paths in
 * NewResources. The service is resolved once in the constructor and shared by every call, while
 * the target machine is the base class's VirtualMachine object. Disks are attached in two steps, a
 * drive on a free controller slot and then an image whose Parent is that drive, and are detached
 * in the reverse order; DVD drives and ISO images follow the same pattern.
 */
namespace Replay.Common.Implementation.Virtualization.HyperV.Version1
{
    #region Usings

    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Management;
    using System.Threading;

    using Replay.Common.Contracts.Exceptions;
    using Replay.Common.Contracts.Virtualization;
    using Replay.Common.Contracts.Virtualization.HyperV;
    using Replay.Common.Implementation.WmiApi;
    using Replay.Localization.Base.Contracts;
    using Replay.Logging;

    #endregion

    /// <summary>
    /// Implements the base class's Internal operations for one machine with the DefineVirtualSystem
    /// and ModifyVirtualSystem family of service methods, where a resource is changed by sending
    /// its serialized setting data back to the service.
    /// </summary>
    public class HyperVWmiVirtualMachine : BaseHyperVWmiVirtualMachine
    {
        #region Constructors and Destructors

        public HyperVWmiVirtualMachine(
            IHyperVWmiConnection hyperVWmiConnection, 
            IHyperVHelper hyperVHelper, 
            bool useVhdx, 
            CancellationToken cancellationToken)
            : base(hyperVWmiConnection, hyperVHelper, useVhdx, cancellationToken)
        {
            // Every later operation invokes its methods on this service, so it is resolved once
            // here through the base class's cancellation wrapper, before any operation can run.
            this.VirtualSystemManagementService = this.CallWithCancellation(this.ObtainVirtualSystemManagementService);
        }

        #endregion

        #region Methods

        /// <summary>
        /// Defines a new machine from a global setting data instance and returns it bound to the
        /// path found in DefinedSystem, with its boot order already corrected.
        /// </summary>
        protected override ManagementObject CreateNewAndAttachInternal(string name, string description, string location)
        {
            ManagementObject globalSettingsData = null;
            ManagementBaseObject outParams = null;
            ManagementBaseObject parameters = null;
            ManagementObject result = null;
            WithDispose(
                () =>
                    {
                        // A new Msvm_VirtualSystemGlobalsettingData instance carries the name,
                        // description and data folders; it is only passed as SystemsettingData to
                        // DefineVirtualSystem and is not kept afterwards.
                        globalSettingsData =
                            this.HyperVWmiConnection.Wmi.CreateManagementClassInstance(
                                "Msvm_VirtualSystemGlobalsettingData");
                        // Both data roots get the same folder, so a machine created with location
                        // D keeps its snapshot data and its external data under D.
                        this.HyperVWmiConnection.Wmi.FillInvocationParameters(
                            globalSettingsData, 
                            new Dictionary<string, object>
                                {
                                    { "ElementName", name }, 
                                    { "Description", description }, 
                                    { "SnapshotDataRoot", location }, 
                                    { "ExternalDataRoot", location }
                                });
                        parameters =
                            this.HyperVWmiConnection.Wmi.GetMethodParameters(
                                this.VirtualSystemManagementService, 
                                "DefineVirtualSystem");
                        // No resource settings and no source setting are given, so only the global
                        // settings describe the machine at definition time; disks, DVD drives and
                        // adapters are added later by the Add methods in this class.
                        this.HyperVWmiConnection.Wmi.FillInvocationParameters(
                            parameters, 
                            new Dictionary<string, object>
                                {
                                    { "ResourcesettingData", null }, 
                                    { "SourceSetting", null }, 
                                    { "SystemsettingData", globalSettingsData }
                                });
                        outParams = this.HyperVWmiConnection.Wmi.InvokeObject(
                            this.VirtualSystemManagementService, 
                            "DefineVirtualSystem", 
                            parameters);
                        // DefinedSystem holds the WMI path of the new computer system; a
                        // ManagementObject built from a path binds to the host instance on first
                        // property access.
                        result = new ManagementObject((string)outParams["DefinedSystem"]);
                    }, 
                globalSettingsData, 
                outParams, 
                parameters);
            // Runs after WithDispose returns, on the object just defined, because the boot order
            // lives in the setting data of the machine that now exists; the caller owns the
            // returned object.
            this.RearrangeBootOrderInternal(result);
            return result;
        }

        protected override ManagementObject CreateNewAndAttachInternal(
            string name, 
            string description, 
            string location, 
            HyperVVirtualMachineConfiguration configuration)
        {
            // This overload always throws, so a caller that passes a configuration fails here
            // before anything is created on the host.
            throw new NotImplementedException("Configuration files export is not supported for versions older than Windows Server 2012");
        }

        /// <summary>
        /// Destroys the machine this instance wraps, named by the WMI path of VirtualMachine; the
        /// out parameters of DestroyVirtualSystem are not inspected before the debug log.
        /// </summary>
        protected override void DeleteInternal()
        {
            ManagementBaseObject parameters = null;
            ManagementBaseObject outParams = null;
            WithDispose(
                () =>
                    {
                        parameters = this.HyperVWmiConnection.Wmi.GetMethodParameters(
                            this.VirtualSystemManagementService, 
                            "DestroyVirtualSystem");
                        this.HyperVWmiConnection.Wmi.FillInvocationParameters(
                            parameters, 
                            new Dictionary<string, object> { { "ComputerSystem", this.VirtualMachine.Path.Path } });
                        outParams = this.HyperVWmiConnection.Wmi.InvokeObject(
                            this.VirtualSystemManagementService, 
                            "DestroyVirtualSystem", 
                            parameters);
                        Logger.Debug("Virtual machine '{0}' was deleted", this.VirtualMachine["Name"]);
                    }, 
                parameters, 
                outParams);
        }

        /// <summary>
        /// Renames by changing ElementName on the machine's setting data and sending the whole
        /// setting data back through ModifyVirtualSystem.
        /// </summary>
        protected override void RenameVirtualMachineInternal(string newVirtualMachineName)
        {
            ManagementBaseObject parameters = null;
            ManagementObject settingData = null;
            ManagementBaseObject outParams = null;
            WithDispose(
                () =>
                    {
                        // The old name is read before the setting data is changed so that the log
                        // entry can show both the old and the new name.
                        string oldVirtualMachineName = (string)this.VirtualMachine["ElementName"];
                        settingData = this.GetVirtualMachineSettingData();
                        settingData["ElementName"] = newVirtualMachineName;
                        parameters = this.HyperVWmiConnection.Wmi.GetMethodParameters(
                            this.VirtualSystemManagementService, 
                            "ModifyVirtualSystem");
                        parameters["ComputerSystem"] = this.VirtualMachine.Path.Path;
                        // ModifyVirtualSystem takes the setting data as serialized text rather
                        // than as an object, so the change made on settingData reaches the host
                        // only through this GetText call.
                        parameters["SystemsettingData"] = this.HyperVWmiConnection.Wmi.GetText(
                            settingData, 
                            TextFormat.CimDtd20);
                        outParams = this.HyperVWmiConnection.Wmi.InvokeObject(
                            this.VirtualSystemManagementService, 
                            "ModifyVirtualSystem", 
                            parameters);
                        Logger.Debug(
                            "Virtual machine '{0}' has been renamed. Old name '{1}' new name '{2}'", 
                            this.VirtualMachine["Name"], 
                            oldVirtualMachineName, 
                            newVirtualMachineName);
                    }, 
                parameters, 
                settingData, 
                outParams);
        }

        /// <summary>
        /// Changes memory through the resource route: the machine's Msvm_MemorySettingData gets a
        /// new VirtualQuantity and is sent to ChangeVirtualMachineSetting.
        /// </summary>
        protected override void SetRamMegabytesInternal(ulong ramValue)
        {
            ManagementObject ramSetting = null;
            WithDispose(
                () =>
                    {
                        ramSetting =
                            this.GetVirtualMachineConcreteSettingData("Msvm_MemorySettingData");
                        // The value is written as given, with no range check here; for example
                        // 2048 is logged as 2048Mb.
                        ramSetting["VirtualQuantity"] = ramValue;
                        this.ChangeVirtualMachineSetting(ramSetting);
                        Logger.Debug(
                            "Virtual machine '{0}' RAM has been changed. New value {1}Mb", 
                            this.VirtualMachine["Name"],
                            ramValue);
                    }, 
                ramSetting);
        }

        /// <summary>
        /// Same route as the memory change, on the machine's Msvm_ProcessorSettingData.
        /// </summary>
        protected override void SetProcessorCountInternal(ushort processorCount)
        {
            ManagementObject processorSetting = null;
            WithDispose(
                () =>
                    {
                        processorSetting = this.GetVirtualMachineConcreteSettingData("Msvm_ProcessorSettingData");
                        // The ushort count goes straight into VirtualQuantity; no lower or upper
                        // limit is checked before the host call.
                        processorSetting["VirtualQuantity"] = processorCount;
                        this.ChangeVirtualMachineSetting(processorSetting);
                        Logger.Debug(
                            "Virtual machine '{0}' processor count has been changed. New value {1}", 
                            this.VirtualMachine["Name"],
                            processorCount);
                    }, 
                processorSetting);
        }

        /// <summary>
        /// Sets ChassisAssetTag on the setting data and sends it back through ModifyVirtualSystem,
        /// as the rename does.
        /// </summary>
        protected override void SetAssetTagInternal(string assetTag)
        {
            ManagementBaseObject parameters = null;
            ManagementObject settingData = null;
            ManagementBaseObject outParams = null;
            WithDispose(
                () =>
                    {
                        settingData = this.GetVirtualMachineSettingData();
                        // The asset tag is written as given, including null; only ChassisAssetTag
                        // changes, and every other property of the setting data is sent back as it
                        // was read.
                        settingData["ChassisAssetTag"] = assetTag;
                        parameters = this.HyperVWmiConnection.Wmi.GetMethodParameters(
                            this.VirtualSystemManagementService,
                            "ModifyVirtualSystem");
                        parameters["ComputerSystem"] = this.VirtualMachine.Path.Path;
                        parameters["SystemsettingData"] = this.HyperVWmiConnection.Wmi.GetText(
                            settingData,
                            TextFormat.CimDtd20);
                        outParams = this.HyperVWmiConnection.Wmi.InvokeObject(
                            this.VirtualSystemManagementService,
                            "ModifyVirtualSystem",
                            parameters);
                        Logger.Debug(
                            "Virtual machine '{0}' asset tag has been changed. New value {1}",
                            this.VirtualMachine["Name"],
                            assetTag);
                    },
                parameters,
                settingData,
                outParams);
        }

        /// <summary>
        /// Works on the machine that is passed in rather than on VirtualMachine, so it can run on
        /// the object CreateNewAndAttachInternal has just defined.
        /// </summary>
        protected override void RearrangeBootOrderInternal(ManagementObject virtualMachine)
        {
            ManagementBaseObject parameters = null;
            ManagementObject settingData = null;
            ManagementBaseObject outParams = null;
            WithDispose(
                () =>
                    {
                        settingData = GetVirtualMachineSettingData(virtualMachine);
                        // BootOrder must hold a ushort array for this cast; SequenceEqual then
                        // needs the same length and the same order, so the same four entries in
                        // another order count as different and get rewritten.
                        ushort[] currentBootOrder = (ushort[])settingData["BootOrder"];
                        // Target order is StorageExtension first, then IdeEmulatedHardDrive, then
                        // IntelLightWeightClient, and DvdDrive last.
                        ushort[] expectedBootOrder = new[] { (ushort)BootDevice.StorageExtension, (ushort)BootDevice.IdeEmulatedHardDrive, (ushort)BootDevice.IntelLightWeightClient, (ushort)BootDevice.DvdDrive };

                        if (currentBootOrder.SequenceEqual(expectedBootOrder))
                        {
                            Logger.Debug("No need to sort the boot order of the virtual machine '{0}'", virtualMachine["Name"]);
                            // Returning from the lambda skips ModifyVirtualSystem entirely, so an
                            // already sorted machine causes no host change and parameters and
                            // outParams stay null.
                            return;
                        }

                        // The whole array is replaced, not reordered, so any entry that is not in
                        // the expected list is absent from the order written back.
                        settingData["BootOrder"] = expectedBootOrder;
                        parameters = this.HyperVWmiConnection.Wmi.GetMethodParameters(VirtualSystemManagementService, "ModifyVirtualSystem");
                        parameters["ComputerSystem"] = virtualMachine.Path.Path;
                        parameters["SystemsettingData"] = this.HyperVWmiConnection.Wmi.GetText(settingData, TextFormat.CimDtd20);
                        outParams = this.HyperVWmiConnection.Wmi.InvokeObject(VirtualSystemManagementService, "ModifyVirtualSystem", parameters);
                        Logger.Debug("Boot order has been corrected for the virtual machine '{0}'", virtualMachine["Name"]);
                    }, 
                parameters, 
                settingData, 
                outParams);
        }

        /// <summary>
        /// Adds one synthetic network adapter; with a non-blank network name it first creates a new
        /// port on the named virtual switch and connects the adapter to that port, otherwise the
        /// template's Connection is left as it came.
        /// </summary>
        protected override void AddNetworkAdapterInternal(string networkName)
        {
            ManagementObject networkAdapterSetting = null;
            ManagementBaseObject parameters = null;
            ManagementBaseObject addAdapterOutParams = null;

            // optional
            ManagementObject virtualSwitch = null;
            ManagementObject switchManagementService = null;
            ManagementBaseObject switchPortParameters = null;
            ManagementBaseObject switchPort = null;
            WithDispose(
                () =>
                    {
                        // The default allocation settings of the synthetic Ethernet port serve as
                        // the template; every change below is made to this local copy before it is
                        // serialized.
                        networkAdapterSetting = this.HyperVWmiConnection.Wmi.GetResourceAllocationSettingDataDefault(
                            (ushort)SyntheticDeviceResourceType.NetworkAdapter,
                            "Microsoft Synthetic Ethernet Port");
                        // A null, empty or whitespace name skips the switch port, so no
                        // CreateSwitchPort call is made and switchPort stays null.
                        if (!string.IsNullOrWhiteSpace(networkName))
                        {
                            virtualSwitch = this.HyperVHelper.GetVirtualSwitch(this.HyperVWmiConnection, networkName);
                            switchManagementService =
                                this.HyperVWmiConnection.Wmi.FindManagementObject(
                                    "Msvm_VirtualSwitchManagementService");
                            switchPortParameters = this.HyperVWmiConnection.Wmi.GetMethodParameters(
                                switchManagementService,
                                "CreateSwitchPort");
                            // The port's Name and FriendlyName are both the same new GUID in its
                            // plain hyphenated form, without braces, so each call asks for a
                            // differently named port.
                            string switchPortName =
                                string.Format(CultureInfo.InvariantCulture, "{0}", Guid.NewGuid());
                            switchPortParameters["Name"] = switchPortName;
                            switchPortParameters["FriendlyName"] = switchPortName;
                            switchPortParameters["VirtualSwitch"] = virtualSwitch.Path.Path;
                            switchPortParameters["ScopeofResidence"] = null;
                            switchPort = this.HyperVWmiConnection.Wmi.InvokeObject(
                                switchManagementService,
                                "CreateSwitchPort",
                                switchPortParameters);
                            // A null result from CreateSwitchPort becomes a localized error naming
                            // the network, thrown before AddVirtualSystemResources is called.
                            if (switchPort == null)
                            {
                                throw new InvalidOperationException(
                                    SafeFormatter.Format(
                                        VirtualizationLocalization.Culture,
                                        VirtualizationLocalization.SwitchPortOnVirtualSwitchHasNotBeenFound,
                                        networkName));
                            }

                            // CreatedSwitchPort is the WMI path of the new port; Connection takes
                            // an array, so the single path is wrapped in a one-element array.
                            string[] portToUse = new[] { (string)switchPort["CreatedSwitchPort"] };
                            networkAdapterSetting["Connection"] = portToUse;
                        }

                        // The doubled braces in the format string produce literal braces, so each
                        // adapter gets an identifier such as
                        // {xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx} built from a new GUID.
                        string[] identifier =
                            new[]
                                {
                                    string.Format(
                                        CultureInfo.InvariantCulture,
                                        "{{{0}}}",
                                        Guid.NewGuid())
                                };
                        networkAdapterSetting["ElementName"] = VirtualizationLocalization.DefaultNetworkAdapterName;
                        networkAdapterSetting["VirtualSystemIdentifiers"] = identifier;
                        // With StaticMacAddress false no address is fixed in the settings sent to
                        // the host.
                        networkAdapterSetting["StaticMacAddress"] = false;
                        string[] networkAdapterSettings = new[]
                                                              {
                                                                  this.HyperVWmiConnection.Wmi.GetText(
                                                                      networkAdapterSetting,
                                                                      TextFormat.CimDtd20)
                                                              };
                        // The adapter is sent as a one-element array of serialized settings, the
                        // shape AddVirtualSystemResources takes for every resource added in this
                        // class.
                        parameters =
                            this.HyperVWmiConnection.Wmi.GetMethodParameters(
                                this.VirtualSystemManagementService,
                                "AddVirtualSystemResources");
                        this.HyperVWmiConnection.Wmi.FillInvocationParameters(
                            parameters,
                            new Dictionary<string, object>
                            {
                                { "TargetSystem", this.VirtualMachine.Path.Path },
                                { "ResourcesettingData", networkAdapterSettings }
                            });
                        addAdapterOutParams = this.HyperVWmiConnection.Wmi.InvokeObject(
                            this.VirtualSystemManagementService,
                            "AddVirtualSystemResources",
                            parameters);
                        // A null result is logged as an error and the method then returns
                        // normally, so no exception reaches the caller in that case.
                        if (addAdapterOutParams == null)
                        {
                            Logger.Error(
                                "Unable to add network adapter {0} connection {1} to virtual machine '{2}'",
                                networkAdapterSetting["ElementName"],
                                networkAdapterSetting["Connection"],
                                this.VirtualMachine["Name"]);
                        }
                        else
                        {
                            Logger.Debug(
                                "Virtual machine '{0}' added network adapter {1}",
                                this.VirtualMachine["Name"],
                                networkAdapterSetting["ElementName"]);
                        }
                    },
                addAdapterOutParams,
                parameters,
                networkAdapterSetting,
                switchPort,
                switchPortParameters,
                switchManagementService,
                virtualSwitch);
        }

        /// <summary>
        /// Returns the ElementName of every Msvm_VirtualSwitch the query finds, with no filter on
        /// this machine.
        /// </summary>
        protected override IEnumerable<string> GetAvailableVirtualNetworksInternal()
        {
            // string.Format without arguments returns the query text unchanged.
            string query = string.Format(CultureInfo.InvariantCulture, "select * from Msvm_VirtualSwitch");
            IEnumerable<string> result = this.HyperVWmiConnection.Wmi.ExecuteQuery(
                query,
                item => (string)item["ElementName"]);
            return result;
        }

        /// <summary>
        /// Adds a synthetic DVD drive at the first free address of an IDE controller whose
        /// ElementName contains 1 and returns a device that holds only the new drive's path; a
        /// machine that already has a synthetic DVD drive makes this throw.
        /// </summary>
        protected override ManagementDevice AddDvdDriveInternal()
        {
            ManagementObject dvdDrive = null;
            ManagementBaseObject parameters = null;
            ManagementObject syntheticDisk = null;
            ManagementBaseObject outParams = null;
            ManagementDevice disk = null;
            WithDispose(
                () =>
                    {
                        // GetDvdDrive matches any synthetic DVD drive, whichever controller it
                        // sits on, so a drive on either IDE controller blocks a second one.
                        ManagementDevice existingDvdDrive = this.GetDvdDrive();
                        if (existingDvdDrive != null)
                        {
                            throw new InvalidOperationException(
                                SafeFormatter.Format(
                                    VirtualizationLocalization.Culture,
                                    VirtualizationLocalization.CannotAddDvdDriveAlreadyExists));
                        }

                        // controllerIndex 1 makes GetStorageController take an IDE controller with
                        // a free slot whose ElementName contains "1"; if none has room it throws,
                        // because IDE controllers are never created.
                        ManagementDevice storageController =
                            this.GetStorageController(
                                VirtualMachineStorageController.Ide,
                                controllerIndex: 1);
                        parameters = this.HyperVWmiConnection.Wmi.GetMethodParameters(
                            this.VirtualSystemManagementService,
                            "AddVirtualSystemResources");
                        string[] resourceSettingData = new string[1];
                        var nameValueParameters =
                            new Dictionary<string, object>
                            {
                                {
                                    "TargetSystem",
                                    this.VirtualMachine.Path.Path
                                }
                            };
                        syntheticDisk =
                            this.HyperVWmiConnection.Wmi.GetResourceAllocationSettingDataDefault(
                                (ushort)SyntheticDeviceResourceType.DvdDrive,
                                "Microsoft Synthetic DVD Drive");
                        // Address is the first free slot as text, for example "0" on an empty
                        // controller or "1" when slot 0 is taken.
                        syntheticDisk["Address"] = this.FindDiskLocation(storageController);
                        syntheticDisk["Parent"] = storageController.Path;
                        resourceSettingData[0] = this.HyperVWmiConnection.Wmi.GetText(
                            syntheticDisk,
                            TextFormat.CimDtd20);
                        nameValueParameters["ResourcesettingData"] = resourceSettingData;
                        this.HyperVWmiConnection.Wmi.FillInvocationParameters(parameters, nameValueParameters);
                        outParams = this.HyperVWmiConnection.Wmi.InvokeObject(
                            this.VirtualSystemManagementService,
                            "AddVirtualSystemResources",
                            parameters);
                        // NewResources lists the paths of the resources created; one resource was
                        // requested, so the first entry is the new drive.
                        string[] results = (string[])outParams["NewResources"];
                        dvdDrive = new ManagementObject(results[0]);
                        // Only Path is filled in, which is all AddIsoImageInternal reads when it
                        // parents the ISO image to this drive.
                        disk = new ManagementDevice
                                   {
                                       Path = dvdDrive.Path.Path, 
                                   };
                        Logger.Debug(
                            "Virtual machine '{0}' added a new DVD drive {1}",
                            this.VirtualMachine["Name"],
                            results[0]);
                    },
                dvdDrive,
                parameters,
                syntheticDisk,
                outParams);
            return disk;
        }

        /// <summary>
        /// Adds a new ISO disk for synthetic dvd drive on the virtual machine.
        /// </summary>
        /// <param name="isoPath">The path of the new Disk.</param>
        protected override void AddIsoImageInternal(string isoPath)
        {
            ManagementBaseObject parameters = null;
            ManagementObject image = null;
            ManagementBaseObject outParams = null;
            ManagementBaseObject invokeObject = null;
            WithDispose(
                () =>
                    {
                        parameters = this.HyperVWmiConnection.Wmi.GetMethodParameters(
                            this.VirtualSystemManagementService, 
                            "AddVirtualSystemResources");
                        var resourceSettingData = new string[1];
                        var nameValueParameters = new Dictionary<string, object>
                                                      {
                                                          {
                                                              "TargetSystem", 
                                                              this.VirtualMachine.Path.Path
                                                          }
                                                      };
                        // Reuses the first synthetic DVD drive or creates one, so an ISO can be
                        // attached to a machine without a DVD drive; AddDvdDriveInternal can still
                        // throw when no IDE slot is free.
                        var dvdDrive = this.GetDvdDrive() ?? this.AddDvdDriveInternal();

                        IEnumerable<ManagementDevice> allDevices = this.GetVirtualMachineDevices();
                        // Looks for an image already in that drive by resource type, the CD/DVD
                        // disk subtype and a Parent equal to the drive's path; only the first
                        // match is removed.
                        ManagementDevice existingIsoDriveOnDvdDrive =
                            allDevices.FirstOrDefault(
                                device =>
                                device.ResourceType == (ushort)SyntheticDeviceResourceType.IsoImage
                                && device.ResourceSubtype == "Microsoft Virtual CD/DVD Disk"
                                && device.Parent == dvdDrive.Path);

                        // remove existing ISO drive to add new ISO drive
                        if (existingIsoDriveOnDvdDrive != null)
                        {
                            // RemoveVirtualSystemResources takes the paths of the resources to
                            // remove rather than serialized settings; the same array is reused
                            // below for the new image's text.
                            resourceSettingData[0] = existingIsoDriveOnDvdDrive.Path;
                            parameters =
                                this.HyperVWmiConnection.Wmi.GetMethodParameters(
                                    this.VirtualSystemManagementService,
                                    "RemoveVirtualSystemResources");
                            nameValueParameters =
                                new Dictionary<string, object>
                                    {
                                        {
                                            "TargetSystem",
                                            this.VirtualMachine.Path.Path
                                        }
                                    };
                            nameValueParameters["ResourcesettingData"] = resourceSettingData;
                            this.HyperVWmiConnection.Wmi.FillInvocationParameters(parameters, nameValueParameters);
                            outParams = this.HyperVWmiConnection.Wmi.InvokeObject(
                                this.VirtualSystemManagementService,
                                "RemoveVirtualSystemResources",
                                parameters);
                        }

                        // The new image uses the same type and subtype that the lookup above
                        // matched, so a later call finds it and replaces it.
                        image = this.HyperVWmiConnection.Wmi.GetResourceAllocationSettingDataDefault(
                            (ushort)SyntheticDeviceResourceType.IsoImage,
                            "Microsoft Virtual CD/DVD Disk");
                        // Parent ties the image to the drive, and Connection holds the ISO file
                        // path as a one-element array.
                        image["Parent"] = dvdDrive.Path;
                        var isoConnection = new[] { isoPath };
                        image["Connection"] = isoConnection;

                        resourceSettingData[0] = this.HyperVWmiConnection.Wmi.GetText(image, TextFormat.CimDtd20);
                        nameValueParameters["ResourcesettingData"] = resourceSettingData;
                        // After a removal, parameters holds the RemoveVirtualSystemResources
                        // parameter set, so an AddVirtualSystemResources parameter set is taken
                        // again before the invoke below.
                        if (existingIsoDriveOnDvdDrive != null)
                        {
                            parameters = this.HyperVWmiConnection.Wmi.GetMethodParameters(
                                this.VirtualSystemManagementService, 
                                "AddVirtualSystemResources");
                        }

                        // TargetSystem and the serialized image are set on whichever
                        // AddVirtualSystemResources parameter set is current at this point.
                        this.HyperVWmiConnection.Wmi.FillInvocationParameters(parameters, nameValueParameters);
                        invokeObject = this.HyperVWmiConnection.Wmi.InvokeObject(
                            this.VirtualSystemManagementService, 
                            "AddVirtualSystemResources", 
                            parameters);
                        Logger.Debug(
                            "Virtual machine '{0}' attached ISO image '{1}' to {2}", 
                            this.VirtualMachine["Name"], 
                            isoPath, 
                            dvdDrive.Path);
                    }, 
                parameters, 
                image, 
                outParams, 
                invokeObject);
        }

        /// <summary>
        /// Hard disk images carry the same resource type as ISO images, so the subtype is what
        /// separates them from CD/DVD images here.
        /// </summary>
        protected override IEnumerable<string> GetVirtualDisksInternal()
        {
            IEnumerable<ManagementDevice> devices =
                this.GetVirtualMachineDevices();

            var diskDrives =
                devices.Where(device => device.ResourceType == (ushort)SyntheticDeviceResourceType.IsoImage)
                       .Where(device => device.ResourceSubtype == "Microsoft Virtual Hard Disk");

            // Connection holds each image's file path; ToList runs the device query now, so the
            // list does not follow later device changes.
            return diskDrives.Select(device => device.Connection).ToList();
        }

        /// <summary>
        /// Each attached disk with the differencing disks between it and its base: the attached
        /// file and every parent but the last are snapshots, the last parent is the disk. The
        /// parents come from Msvm_ImageManagementService.GetVirtualHardDiskInfo (ParentPath of the
        /// Msvm_VirtualHardDiskInfo it returns).
        /// </summary>
        protected override VirtualDiskWithSnapshotsCollection GetVirtualDisksWithSnapshotsInternal()
        {
            var result = new VirtualDiskWithSnapshotsCollection();
            // One image management service is found once, shared by every GetParentPath call
            // below, and disposed when all disks are done.
            using (ManagementObject imageManagementService = this.HyperVWmiConnection.Wmi.FindManagementObject("Msvm_ImageManagementService"))
            {
                foreach (string diskPath in this.GetVirtualDisksInternal())
                {
                    var disk = new VirtualDiskWithSnapshots();
                    string path = diskPath;
                    string parentPath = this.GetParentPath(imageManagementService, path);
                    // Example: attached C with parent B, B with parent A, A without a parent gives
                    // Snapshots [C, B] and FullName A; a disk without a parent gives no snapshots
                    // and FullName equal to its own path.
                    while (!string.IsNullOrEmpty(parentPath))
                    {
                        disk.Snapshots.Add(path);
                        path = parentPath;
                        parentPath = this.GetParentPath(imageManagementService, path);
                    }

                    disk.FullName = path;
                    result.Add(disk);
                }
            }

            return result;
        }

        /// <summary>
        /// Attaches the virtual disk to the vm.
        /// </summary>
        /// <param name="diskPath">The virtual disk path.</param>
        /// <param name="storageController">The storage controller to which to attach the disk.</param>
        protected override void AttachVirtualDiskInternal(
            string diskPath,
            VirtualMachineStorageController storageController)
        {
            // File.Exists checks the path from the process running this code, so the file must be
            // reachable under that exact path from here.
            if (!File.Exists(diskPath))
            {
                throw new InvalidOperationException(SafeFormatter.Format(
                    VirtualizationLocalization.Culture,
                    VirtualizationLocalization.FileDoesNotExist,
                    diskPath));
            }

            // The duplicate check uses default string equality on the attached paths, which is
            // case-sensitive; an exact match throws with this machine's name.
            if (this.GetVirtualDisksInternal().Contains(diskPath))
            {
                throw new InvalidOperationException(SafeFormatter.Format(
                    VirtualizationLocalization.Culture,
                    VirtualizationLocalization.DiskIsAlreadyAttachedTo,
                    diskPath,
                    this.Name));
            }

            // For SCSI this may add a new controller when all existing ones are full, before the
            // disk is added; for IDE a full set of controllers throws instead.
            ManagementDevice controller = this.GetStorageController(storageController);
            try
            {
                Logger.Debug("Adding VHD '{0}' to {1} controller.", diskPath, storageController);
                this.AddDisk(controller, diskPath);
            }
            catch (AggregateException ex)
            {
                // Only AggregateException is logged here, with guidance about a known host policy
                // issue; throw rethrows the same exception with its stack, and other exception
                // types pass up without this log.
                Logger.ErrorException(ex, "Failed to attach VHD '{0}' to {1} controller. This may indicate Microsoft issue https://support.microsoft.com/en-us/kb/2779204. Use the script to update group policy to avoid this issue.", diskPath, storageController);
                throw;
            }
        }

        /// <summary>
        /// Removes single disk drive from the virtual machine. Does not remove the physical disk file.
        /// </summary>
        /// <param name="diskPath">The path of the Disk configuration.</param>
        protected override void DetachVirtualDiskInternal(string diskPath)
        {
            IEnumerable<ManagementDevice> allDevices = this.GetVirtualMachineDevices();
            // The path match ignores case, so C:\Disk.vhd and c:\disk.vhd find the same drive;
            // only the first match is removed.
            ManagementDevice diskDrive =
                allDevices.Cast<ManagementDevice>()
                          .Where(device => device.ResourceSubtype == "Microsoft Virtual Hard Disk")
                          .Where(
                              device =>
                              string.Compare(
                                  device.Connection,
                                  diskPath,
                                  StringComparison.OrdinalIgnoreCase) == 0)
                          .FirstOrDefault();
            if (diskDrive == null)
            {
                throw new InvalidOperationException(
                    SafeFormatter.Format(
                        VirtualizationLocalization.Culture,
                        VirtualizationLocalization.VirtualHardDiskDoesnExist,
                        diskPath));
            }

            // After RemoveDisk the drive's controller slot is no longer in use, so
            // FindDiskLocation can hand it out again.
            this.RemoveDisk(diskDrive);
            Logger.Debug("Virtual machine '{0}' detached VHD '{1}'", VirtualMachine["Name"], diskPath);
        }

        /// <summary>
        /// Gets the total number of virtual machine snapshots.
        /// </summary>
        /// <returns>
        /// The total number of virtual machine snapshots.
        /// </returns>
        protected override int GetSnapshotsCountInternal()
        {
            // The machine's Name goes inside single quotes in the WQL filter, so only setting data
            // whose SystemName equals it exactly and whose SettingType is 5 is counted.
            string query =
                string.Format(
                    CultureInfo.InvariantCulture,
                    "SELECT * FROM Msvm_VirtualSystemSettingData WHERE SystemName = '{0}' AND SettingType = 5",
                    this.VirtualMachine["Name"]);
            // The connection's object count enumerates the query's results and counts them.
            return this.HyperVWmiConnection.Wmi.CountObjects(query);
        }

        /// <summary>
        /// Adds or removes ExportingNotesTag in the machine's notes and writes the result back
        /// through ModifyVirtualSystem, like the rename.
        /// </summary>
        protected override void SetExportNotesInternal(bool isExportActive)
        {
            ManagementBaseObject parameters = null;
            ManagementObject settingData = null;
            ManagementBaseObject outParams = null;
            WithDispose(
                () =>
                    {
                        settingData = this.GetVirtualMachineSettingData();
                        // The notes are read from the machine object, not from the setting data
                        // being written back. A null Notes value is treated as empty text.
                        var notes = (string)this.VirtualMachine["Notes"] ?? string.Empty;

                        // Clearing removes every occurrence of the tag, so "abc" followed by the
                        // tag twice becomes "abc"; setting appends the tag once, and a second set
                        // leaves the notes unchanged.
                        if (!isExportActive)
                        {
                            notes = notes.Replace(ExportingNotesTag, string.Empty);
                        }
                        else if (!notes.Contains(ExportingNotesTag))
                        {
                            notes += ExportingNotesTag;
                        }

                        settingData["Notes"] = notes;

                        parameters = this.HyperVWmiConnection.Wmi.GetMethodParameters(
                            this.VirtualSystemManagementService,
                            "ModifyVirtualSystem");
                        parameters["ComputerSystem"] = this.VirtualMachine.Path.Path;
                        parameters["SystemsettingData"] = this.HyperVWmiConnection.Wmi.GetText(
                            settingData,
                            TextFormat.CimDtd20);
                        outParams = this.HyperVWmiConnection.Wmi.InvokeObject(
                            this.VirtualSystemManagementService,
                            "ModifyVirtualSystem",
                            parameters);
                    },
                parameters,
                settingData,
                outParams);
        }

        /// <summary>
        /// Configuration changes are allowed only in the Disabled state; any other state throws
        /// VirtualMachineIsOnlineException carrying the name and the current state.
        /// </summary>
        protected override void ValidateVirtualMachineState(string name)
        {
            const WmiDefinitions.VirtualMachineState RequiredState = WmiDefinitions.VirtualMachineState.Disabled;
            WmiDefinitions.VirtualMachineState state = this.GetVirtualMachineState();

            if (state != RequiredState)
            {
                throw new VirtualMachineIsOnlineException(
                    SafeFormatter.Format(
                        VirtualizationLocalization.Culture,
                        VirtualizationLocalization.VirtualMachineDoesntSupportChangingConfiguration,
                        name,
                        state));
            }
        }

        /// <summary>
        /// Attaches a VHD with two AddVirtualSystemResources calls: first a synthetic disk drive at
        /// the controller's first free address, then a hard disk image whose Parent is that drive
        /// and whose Connection is the file path.
        /// </summary>
        private void AddDisk(ManagementDevice controller, string diskPath)
        {
            ManagementObject syntheticDisk = null;
            ManagementObject hardDisk = null;
            ManagementBaseObject parameters = null;
            ManagementBaseObject outParams = null;
            ManagementBaseObject invokeParams = null;

            WithDispose(
                () =>
                    {
                        parameters = this.HyperVWmiConnection.Wmi.GetMethodParameters(
                            this.VirtualSystemManagementService,
                            "AddVirtualSystemResources");
                        string[] resourceSettingData = new string[1];
                        var nameValueParameters = new Dictionary<string, object>
                                                      {
                                                          {
                                                              "TargetSystem", 
                                                              this.VirtualMachine.Path.Path
                                                          }
                                                      };
                        syntheticDisk = this.HyperVWmiConnection.Wmi.GetResourceAllocationSettingDataDefault(
                            (ushort)SyntheticDeviceResourceType.Disk, 
                            "Microsoft Synthetic Disk Drive");
                        syntheticDisk["Address"] = this.FindDiskLocation(controller);
                        syntheticDisk["Parent"] = controller.Path;
                        resourceSettingData[0] = this.HyperVWmiConnection.Wmi.GetText(
                            syntheticDisk,
                            TextFormat.CimDtd20);
                        nameValueParameters["ResourcesettingData"] = resourceSettingData;
                        this.HyperVWmiConnection.Wmi.FillInvocationParameters(parameters, nameValueParameters);
                        outParams = this.HyperVWmiConnection.Wmi.InvokeObject(
                            this.VirtualSystemManagementService,
                            "AddVirtualSystemResources",
                            parameters);
                        // NewResources[0] is the drive just created; the image has to name it as
                        // Parent, which is why the drive is added first.
                        string[] results = (string[])outParams["NewResources"];
                        // The image uses the IsoImage resource type with the virtual hard disk
                        // subtype, the same pair that GetVirtualDisksInternal and
                        // DetachVirtualDiskInternal look for.
                        hardDisk = this.HyperVWmiConnection.Wmi.GetResourceAllocationSettingDataDefault(
                            (ushort)SyntheticDeviceResourceType.IsoImage,
                            "Microsoft Virtual Hard Disk");
                        hardDisk["Parent"] = results[0];
                        var connection = new[] { diskPath };
                        hardDisk["Connection"] = connection;

                        resourceSettingData[0] = this.HyperVWmiConnection.Wmi.GetText(hardDisk, TextFormat.CimDtd20);
                        nameValueParameters["ResourcesettingData"] = resourceSettingData;
                        // The same parameters object is filled again, replacing
                        // ResourcesettingData with the image text while TargetSystem stays the
                        // same.
                        this.HyperVWmiConnection.Wmi.FillInvocationParameters(parameters, nameValueParameters);
                        invokeParams = this.HyperVWmiConnection.Wmi.InvokeObject(
                            this.VirtualSystemManagementService,
                            "AddVirtualSystemResources",
                            parameters);
                        Logger.Debug(
                            "Virtual machine '{0}' attached VHD '{1}' to {2}",
                            this.VirtualMachine["Name"],
                            diskPath,
                            syntheticDisk.Path.Path);
                    },
                outParams,
                parameters,
                hardDisk,
                syntheticDisk,
                invokeParams);
        }

        /// <summary>
        /// Removes the image first and then its Parent drive, the reverse of AddDisk; both removals
        /// share one parameters object with ResourcesettingData replaced in between.
        /// </summary>
        private void RemoveDisk(ManagementDevice disk)
        {
            ManagementBaseObject parameters = null;
            ManagementBaseObject hardDisk = null;
            ManagementBaseObject syntheticDisk = null;
            WithDispose(
                () =>
                    {
                        string[] resourceSettingData = new[] { disk.Path };
                        parameters = this.HyperVWmiConnection.Wmi.GetMethodParameters(
                            this.VirtualSystemManagementService,
                            "RemoveVirtualSystemResources");
                        var nameValueParameters =
                            new Dictionary<string, object>
                            {
                                {
                                    "TargetSystem",
                                    this.VirtualMachine.Path.Path
                                }
                            };
                        nameValueParameters["ResourcesettingData"] = resourceSettingData;
                        this.HyperVWmiConnection.Wmi.FillInvocationParameters(parameters, nameValueParameters);
                        hardDisk = this.HyperVWmiConnection.Wmi.InvokeObject(
                            this.VirtualSystemManagementService,
                            "RemoveVirtualSystemResources",
                            parameters);
                        // disk.Parent is the path of the drive that the image was attached to.
                        resourceSettingData = new[] { disk.Parent };
                        nameValueParameters["ResourcesettingData"] = resourceSettingData;
                        this.HyperVWmiConnection.Wmi.FillInvocationParameters(parameters, nameValueParameters);
                        syntheticDisk = this.HyperVWmiConnection.Wmi.InvokeObject(
                            this.VirtualSystemManagementService,
                            "RemoveVirtualSystemResources",
                            parameters);
                    },
                parameters,
                hardDisk,
                syntheticDisk);
        }

        /// <summary>
        /// The parent of a differencing disk, empty for any other disk.
        /// </summary>
        private string GetParentPath(ManagementObject imageManagementService, string diskPath)
        {
            using (ManagementBaseObject parameters = this.HyperVWmiConnection.Wmi.GetMethodParameters(imageManagementService, "GetVirtualHardDiskInfo"))
            {
                parameters["Path"] = diskPath;
                using (ManagementBaseObject outParams = this.HyperVWmiConnection.Wmi.InvokeObject(imageManagementService, "GetVirtualHardDiskInfo", parameters))
                {
                    var document = new System.Xml.XmlDocument();
                    // Info holds the disk description as CIM XML text with an INSTANCE root and
                    // one PROPERTY element per property; SelectSingleNode returns null when
                    // ParentPath has no VALUE element.
                    document.LoadXml((string)outParams["Info"]);
                    System.Xml.XmlNode parentPath = document.SelectSingleNode("/INSTANCE/PROPERTY[@NAME='ParentPath']/VALUE");
                    return parentPath == null ? string.Empty : parentPath.InnerText;
                }
            }
        }

        /// <summary>
        /// Returns the first synthetic DVD drive among the machine's devices, or null if there is
        /// none; AddDvdDriveInternal throws on a non-null result, and AddIsoImageInternal creates a
        /// drive on null.
        /// </summary>
        private ManagementDevice GetDvdDrive()
        {
            IEnumerable<ManagementDevice> allDevices = this.GetVirtualMachineDevices();
            IEnumerable<ManagementDevice> dvdDrives = allDevices
                .Where(device => device.ResourceType == (ushort)SyntheticDeviceResourceType.DvdDrive)
                .Where(device => device.ResourceSubtype == "Microsoft Synthetic DVD Drive");
            ManagementDevice result = dvdDrives.FirstOrDefault();
            return result;
        }

        /// <summary>
        /// Returns the lowest free address as invariant text, trying 2 addresses on an IDE
        /// controller and 256 on any other; an IDE controller with "0" taken yields "1", and one
        /// with "0" and "1" taken throws the limit error naming the controller and the machine.
        /// </summary>
        private string FindDiskLocation(ManagementDevice controller)
        {
            IEnumerable<ManagementDevice> diskDrives = this.GetDisksAttachedToController(controller.Path);
            var locations = diskDrives.Select(device => device.Address).ToList();
            var numberOfAttachmentPoints = (uint)(controller.ResourceType == (ushort)SyntheticDeviceResourceType.IdeController ? 2 : 256);
            for (int location = 0; location < numberOfAttachmentPoints; location++)
            {
                // Used addresses are compared as text, so an address counts as taken only if it is
                // exactly the decimal form produced here.
                if (!locations.Contains(location.ToString(CultureInfo.InvariantCulture)))
                {
                    return location.ToString(CultureInfo.InvariantCulture);
                }
            }

            throw new InvalidOperationException(
                SafeFormatter.Format(
                    VirtualizationLocalization.Culture,
                    VirtualizationLocalization.DisksLimitHasBeenReachedOnControllerVirtualMachine,
                    controller.ElementName,
                    this.Name));
        }

        /// <summary>
        /// Picks the first controller of the requested kind that has fewer attached disks than its
        /// capacity; controllerIndex -1 accepts any, otherwise the controller's ElementName must
        /// contain the index digits as a substring.
        /// </summary>
        private ManagementDevice GetStorageController(VirtualMachineStorageController storageController, int controllerIndex = -1)
        {
            ushort resourceType;
            string resourceSubType;
            uint maxUnitsControlled;
            switch (storageController)
            {
                case VirtualMachineStorageController.Ide:
                    resourceType = (ushort)SyntheticDeviceResourceType.IdeController;
                    resourceSubType = "Microsoft Emulated IDE Controller";
                    // An IDE controller holds 2 units, the same count FindDiskLocation tries; SCSI
                    // capacity comes from MaxUnitsOnScsiController.
                    maxUnitsControlled = 2;
                    break;
                case VirtualMachineStorageController.Scsi:
                    resourceType = (ushort)SyntheticDeviceResourceType.Controller;
                    resourceSubType = "Microsoft Synthetic SCSI Controller";
                    maxUnitsControlled = MaxUnitsOnScsiController;
                    break;
                default:
                    // Any kind other than IDE or SCSI throws here, so the second switch below only
                    // ever sees those two.
                    throw new InvalidOperationException(SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.StorageControllerTypeHasUnsupportedValue, storageController.ToString().ToUpperInvariant()));
            }

            var allDevices = this.GetVirtualMachineDevices();
            var devices = allDevices.Where(device => device.ResourceType == resourceType && device.ResourceSubtype == resourceSubType);
            // Each candidate costs one GetDisksAttachedToController query, run as FirstOrDefault
            // walks the list and stopping at the first match.
            Func<ManagementDevice, bool> lambda = device =>
            {
                if (controllerIndex != -1)
                {
                    return GetDisksAttachedToController(device.Path).Count() < maxUnitsControlled && device.ElementName.Contains(controllerIndex.ToString(CultureInfo.InvariantCulture));
                }
                return GetDisksAttachedToController(device.Path).Count() < maxUnitsControlled;
            };

            var controller = devices.FirstOrDefault(lambda);

            // When nothing fits, SCSI gets a new controller with no disks on it, while IDE throws
            // because no IDE controller is added.
            if (controller == null)
            {
                // no available controllers - add new one
                switch (storageController)
                {
                    case VirtualMachineStorageController.Scsi:
                        controller = this.CreateScsiController();
                        break;
                    case VirtualMachineStorageController.Ide:
                        // HYPERV does not support adding new primary or secondary IDE controllers
                        throw new InvalidOperationException(
                            SafeFormatter.Format(
                                VirtualizationLocalization.Culture,
                                VirtualizationLocalization.NoAvailableControllersHaveBeenFoundInVirtualMachine,
                                storageController,
                                this.Name));
                }
            }

            return controller;
        }

        /// <summary>
        /// Adds one SCSI controller from the default settings and returns a device holding its
        /// path, resource type and element name, read from the object built from NewResources[0].
        /// </summary>
        private ManagementDevice CreateScsiController()
        {
            ManagementObject controller = null;
            ManagementObject scsiController = null;
            ManagementBaseObject parameters = null;
            ManagementBaseObject outParams = null;
            ManagementDevice result = null;
            WithDispose(
                () =>
                    {
                        scsiController = this.HyperVWmiConnection.Wmi.GetResourceAllocationSettingDataDefault(
                            (ushort)SyntheticDeviceResourceType.Controller,
                            "Microsoft Synthetic SCSI Controller");
                        parameters = this.HyperVWmiConnection.Wmi.GetMethodParameters(
                            this.VirtualSystemManagementService,
                            "AddVirtualSystemResources");
                        string[] scsiControllerSetting = new[] { this.HyperVWmiConnection.Wmi.GetText(scsiController, TextFormat.CimDtd20) };
                        this.HyperVWmiConnection.Wmi.FillInvocationParameters(
                            parameters,
                            new Dictionary<string, object>
                                {
                                    { "TargetSystem", this.VirtualMachine.Path.Path },
                                    { "ResourceSettingData", scsiControllerSetting }
                                });
                        outParams = this.HyperVWmiConnection.Wmi.InvokeObject(
                            this.VirtualSystemManagementService,
                            "AddVirtualSystemResources",
                            parameters);

                        string[] results = (string[])outParams["NewResources"];
                        // Reading ResourceType and ElementName binds this object to the new host
                        // instance, so those values come from the host, not from the template.
                        controller = new ManagementObject(results[0]);

                        result = new ManagementDevice
                                     {
                                         Path = controller.Path.Path,
                                         ResourceType = (ushort)controller["ResourceType"],
                                         ElementName = (string)controller["ElementName"]
                                     };
                    },
                outParams,
                parameters,
                scsiController,
                controller);
            return result;
        }

        /// <summary>
        /// Sends one resource setting, already changed by the caller, through
        /// ModifyVirtualSystemResources as a one-element array of CIM DTD 2.0 text; the memory and
        /// processor changes both go through here.
        /// </summary>
        private void ChangeVirtualMachineSetting(ManagementObject setting)
        {
            ManagementBaseObject parameters = null;
            ManagementBaseObject outParams = null;
            WithDispose(
                () =>
                    {
                        string[] settings =
                            {
                                this.HyperVWmiConnection.Wmi.GetText(
                                    setting, 
                                    TextFormat.CimDtd20)
                            };
                        parameters = this.HyperVWmiConnection.Wmi.GetMethodParameters(
                            this.VirtualSystemManagementService, 
                            "ModifyVirtualSystemResources");
                        this.HyperVWmiConnection.Wmi.FillInvocationParameters(
                            parameters, 
                            new Dictionary<string, object>
                                {
                                    { "ComputerSystem", this.VirtualMachine.Path.Path }, 
                                    { "ResourcesettingData", settings }
                                });
                        outParams = this.HyperVWmiConnection.Wmi.InvokeObject(
                            this.VirtualSystemManagementService, 
                            "ModifyVirtualSystemResources", 
                            parameters);
                        // Logs the full serialized setting at trace level.
                        Logger.Trace(
                            "Virtual machine '{0}' setting '{1}' was changed", 
                            this.VirtualMachine["Name"], 
                            settings[0]);
                    }, 
                parameters, 
                outParams);
        }

        #endregion

        #region Static Fields

        /// <summary>
        /// One logger for the class, shared by all instances and created when the type is first
        /// initialized.
        /// </summary>
        private static readonly ILogger Logger = LoggerFactory.Instance.GetCurrentClassLogger();

        #endregion
    }
}
