using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.Storage.Pbm;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Virtualization.ESXi;
using Replay.Common.Implementation.Virtualization.ESXi;
using Replay.Localization.Base.Contracts;
using Replay.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using VimApi;

namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    /// <summary>
    /// Collection of configuration helpers for VMware ESXi virtual machines.
    /// 
    /// The configuration of the machine consists of a list of device configurations. 
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Entire esx vm configuration is created here, it cannot be simple'")]
    public partial class EsxVirtualMachineConfiguration
    {
        /// <summary>
        /// Logger.
        /// </summary>
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        /// <summary>
        /// A limit how many disks can be attached to SCSI controller.
        /// </summary>
        private const int MaxScsiDevicesPerController = 16;
        /// <summary>
        /// A limit how many disks can be attached to NVMe controller.
        /// </summary>
        private const int MaxNVMeDevicesPerController = 15;
        /// <summary>
        /// For some reason this address is always reserved by the SCSI master controller.
        /// </summary>
        private const int ScsiMasterTargetAddress = 7;
        /// <summary>
        /// Minimum hardware version required for secure boot.
        /// </summary>
        private const int MinVersionSupportingSecureBoot = 13;
        /// <summary>
        /// Enable EFI firmware, sets the bios boot type
        /// </summary>
        private const string EfiFirmware = "efi";
        /// <summary>
        /// Extra config key for the hypervisor CPU id.
        /// </summary>
        private const string HypervisorCpuIdSetting = "hypervisor.cpuid.v0";
        /// <summary>
        /// Extra config key enabling nested hardware virtualization.
        /// </summary>
        private const string VhvEnableSetting = "vhv.enable";
        /// <summary>
        /// Extra config key enabling 3D acceleration.
        /// </summary>
        private const string Acceleration3dEnableSetting = "mks.enable3d";
        /// <summary>
        /// Extra config key for the SMBIOS asset tag.
        /// </summary>
        private const string SmbiosAssetTagSetting = "smbios.assetTag";
        /// <summary>
        /// Extra config key for SVGA autodetection.
        /// </summary>
        private const string SvgaAutodetect = "svga.autodetect";

        /// <summary>
        /// Creates a new, empty configuration instance.
        /// </summary>
        public EsxVirtualMachineConfiguration()
        {
        }

        /// <summary>
        /// Creates a new configuration instance from an existing native configuration.
        /// </summary>
        /// <param name="config">The configuration to create the instance from.</param>
        public EsxVirtualMachineConfiguration(VirtualMachineConfigInfo config)
        {
            // Instance methods read NativeConfig.hardware.device. The parameterless constructor
            // leaves NativeConfig null, so those methods need a configuration from this
            // constructor.
            NativeConfig = config;
        }

        #region Properties

        /// <summary>
        /// Gets the native representation of the configuration.
        /// </summary>
        public VirtualMachineConfigInfo NativeConfig { get; private set; }
        #endregion Properties

        #region Find functions

        /// <summary>
        /// Finds the next consecutive SCSI or NVMe disk number and controller.
        /// </summary>
        /// <param name="busType">Bus type which determines which disk will be returned.</param>
        /// <returns>Disk number and controller key</returns>
        public Tuple<int, int> FindNextDiskNumberAndController(StorageBusType busType = StorageBusType.Unknown)
        {
            // Sorted list of the controllers available, with the value
            // containing a bitfield of the next available device (0-15 or 0-14).
            // 
            // key: controllerKey
            // value: int bitfield
            SortedDictionary<int, long> controllerList = new SortedDictionary<int, long>();

            // Find all the controllers.
                        Func<VirtualDevice, bool> controllerTypeSelector;
            // Only controllers of the requested kind take part. An NVMe request never returns a
            // SCSI slot, and any other bus type never returns an NVMe slot.
            if (IsNVMeController(busType))
            {
                controllerTypeSelector = (c => c is VirtualNVMEController);
            }
            else
            {
                controllerTypeSelector = (c => (c is VirtualBusLogicController) || (c is VirtualLsiLogicController) || (c is VirtualLsiLogicSASController) || (c is ParaVirtualSCSIController));
            }
            foreach (VirtualController controller in NativeConfig.hardware.device.Where(controllerTypeSelector).Cast<VirtualController>())
            {
                controllerList.Add(controller.key, 0);
            }

            // Thrown when the machine has no controller of the requested kind. The same message is
            // used for the NVMe case as for SCSI.
            if (controllerList.Count == 0)
            {
                throw new VcenterException(VirtualizationLocalization.NoSCSIControllerFoundExep);
            }

            // Iterate over all the attached devices and update the bitmap.
            var devices = NativeConfig.hardware.device.OfType<VirtualDisk>();
            // Disks on controllers of the other kind are left out, so they don't mark any bits in
            // this map.
            var relevantDevices = devices.Where(d => controllerList.ContainsKey(d.controllerKey));

            foreach (VirtualDisk device in relevantDevices)
            {
                // Marks the disk's unit number as used by setting that bit. For example, unit 3
                // sets 2^3 = 8, and units 0 and 3 together give 9. Math.Pow returns a double, so
                // the result is converted back to Int64.
                controllerList[device.controllerKey] |= Convert.ToInt64(Math.Pow(2, Convert.ToInt32(device.unitNumber)));
            }

            // Now search for the next free device, starting at 0.

            var maxDevicesPerController = IsNVMeController(busType) ? MaxNVMeDevicesPerController : MaxScsiDevicesPerController;

            // SortedDictionary iterates in ascending controller key order. The first free slot
            // found is therefore on the lowest-keyed controller, at its lowest unit number.
            foreach (KeyValuePair<int, long> controller in controllerList)
            {
                for (int i = 0; i < maxDevicesPerController; i++)
                {
                    // Unit 7 on a SCSI controller is never handed out. NVMe controllers have no
                    // such reserved unit, so for them every unit from 0 to 14 is tried.
                    if ((i == ScsiMasterTargetAddress) && !IsNVMeController(busType))
                    {
                        // Reserved number.
                        continue;
                    }

                    // A clear bit means no disk of this controller uses that unit number. Only
                    // VirtualDisk devices were counted, so a unit held by another device type
                    // still reads as free.
                    if ((controller.Value & Convert.ToInt64(Math.Pow(2, i))) == 0)
                    {
                        // Found it!
                        return new Tuple<int, int>(controller.Key, i);
                    }
                }
            }

            // No free (controller, device) combination found.
            throw new VcenterException(VirtualizationLocalization.NoSCSIDevicesAvailableExep);
        }

        /// <summary>
        /// Finds the device with the specified controller key.
        /// </summary>
        /// <param name="controllerKey">The key of the device to find.</param>
        /// <returns>The device if found, null otherwise.</returns>
        public VirtualDevice FindDevice(int controllerKey)
        {
            foreach (VirtualDevice device in NativeConfig.hardware.device)
            {
                if (device.key == controllerKey)
                {
                    return device;
                }
            }

            return null;
        }

        /// <summary>
        /// Finds a disk by its name.
        /// </summary>
        /// <param name="name">The name of the disk to search for.</param>
        /// <param name="parseDiskNumber">if true, the <paramref name="name"/> will be parsed for the disk number. Use only if calling from the actual machine disk for which the name was constructed.</param>
        /// <returns>The virtual disk; a <see cref="VcenterException"/> is thrown if not found.</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Need to catch any exceptions")]
        public VirtualDisk FindDiskByName(string name, bool parseDiskNumber = true)
        {
            foreach (var device in NativeConfig.hardware.device)
            {
                if (device.backing != null && device.backing is VirtualDiskFlatVer2BackingInfo)
                {
                    var diskBacking = (VirtualDiskFlatVer2BackingInfo)device.backing;
                    // For a delta disk, the name is taken from the parent backing, so a machine
                    // running on a snapshot still matches the base disk name. Only one level of
                    // parent is followed.
                    if (diskBacking.parent != null)
                    {
                        diskBacking = diskBacking.parent;
                    }

                    var disk = (VirtualDisk)device;
                    try
                    {
                        // Building the disk name can throw for file names it cannot parse. Such
                        // disks are logged and skipped, and the search continues with the next
                        // device.
                        var vd = new EsxVirtualMachineDisk(diskBacking.fileName, null, 0, parseDiskNumber);
                        if (vd.DiskName == name)
                        {
                            return disk;
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Error("Unable to find disk by name '{0}': {1}", name, ex.Message);
                    }
                }
            }

            // Never returns null. If no disk matches, this exception is thrown with the searched
            // name appended.
            throw new VcenterException(VirtualizationLocalization.NoDiskFoundWithThisName + name);
        }
        #endregion Find functions

        #region Create spec functions

        /// <summary>
        /// Creates a configuration specifications from existing configuration..
        /// </summary>
        /// <param name="computeResource"></param>
        /// <param name="location"></param>
        /// <param name="parameters">Parameters to use for creation of the machine.</param>
        /// <returns>A new configuration instance, or null if specified parameters are not currently supported by the specified <paramref name="computeResource">compute resource</paramref>.</returns>
        public VirtualMachineConfigSpec CreateDeltaSpec(IEsxComputeResource computeResource, EsxVirtualMachineLocation location, VirtualMachineParameters parameters)
        {
            var configTarget = computeResource.GetBackingPhysicalDevices();
            var is64Bit = parameters.OperatingSystemArchitecture == ProcessorArchitecture.X64;

            List<VirtualDeviceConfigSpec> deviceChanges = new List<VirtualDeviceConfigSpec>();


            // Counts the NICs already on the machine, so the spec only adds or removes the
            // difference.
            int ethernetCountAfterDeltaSpec = (from d in NativeConfig.hardware.device where d is VirtualEthernetCard select d).Count();
            // Caps the requested count at 10. The capped value is written back into the caller's
            // parameters.
            parameters.EthernetAdapterCount = GetValidEthernetAdapterCount(parameters.EthernetAdapterCount);
            // NICs are only added when host network information is available. Removal below does
            // not depend on that information.
            if (configTarget != null && ethernetCountAfterDeltaSpec < (int)parameters.EthernetAdapterCount)
            {
                // append ethernet cards;
                string networkName = GetNetworkName(configTarget);
                for (ushort i = 0; i < parameters.EthernetAdapterCount - ethernetCountAfterDeltaSpec; i++)
                {
                    deviceChanges.Add(CreateNicSpec(networkName, parameters.OperatingSystemFamily, is64Bit));
                }
            }
            else if (ethernetCountAfterDeltaSpec > parameters.EthernetAdapterCount)
            {
                // remove ethernet adapters;
                var ethernetAdapters = NativeConfig.hardware.device.Where(d => d is VirtualEthernetCard).ToList();
                // Removes the surplus adapters from the start of the device list. For example, 3
                // existing NICs and a request for 1 removes the first two in device order.
                for (ushort i = 0; i < ethernetCountAfterDeltaSpec - parameters.EthernetAdapterCount; i++)
                {
                    var nic = ethernetAdapters[i];
                    deviceChanges.Add(RemoveDeviceSpec(nic));
                }
            }

            // The delta spec changes only NICs among the devices. Controllers, disks, floppy and
            // CD drives are left as they are.
            var spec = new VirtualMachineConfigSpec { deviceChange = deviceChanges.ToArray() };
            SetupRamAndCpu(spec, parameters);
            SetupVersion(spec, location.VirtualMachineVersion);
            //only the guestId can be changed, not the guestOsFamily
            spec.guestId = GetGuestOsName(parameters.OperatingSystemFamily, is64Bit);
            ConfigureBootOptions(spec, location.VirtualMachineVersion, parameters);
            SetupEnable3dAcceleration(spec, parameters);
            SetupEnableSvgaAutodetect(spec, parameters);
            SetSmbiosAssetTag(spec, parameters);
            return spec;
        }

        /// <summary>
        /// Creates a new set of configuration specifications based on the specified parameters.
        /// </summary>
        /// <param name="computeResource"></param>
        /// <param name="parameters">Parameters to use for creation of the machine.</param>
        /// <param name="isVirtualAppliance">In case of virtual appliance special type of SAS controller is used.</param>
        /// <param name="location"></param>
        /// <param name="dataStorePathSuffix">Datastore path suffix appended after virtual machine name. Example: UDP.</param>
        /// <returns>An array of configurations, or null if specified parameters are not currently supported  by the specified <paramref name="computeResource">compute resource</paramref>.</returns>
        public static VirtualMachineConfigSpec CreateSpec(IEsxComputeResource computeResource, VirtualMachineParameters parameters, EsxVirtualMachineLocation location, bool isVirtualAppliance, string dataStorePathSuffix = null)
        {
            var configTarget = computeResource.GetBackingPhysicalDevices();
            var defaultDevices = computeResource.GetSupportedVirtualDevices();
            var is64Bit = parameters.OperatingSystemArchitecture == ProcessorArchitecture.X64;

            List<VirtualDeviceConfigSpec> deviceChanges = new List<VirtualDeviceConfigSpec>();
            //adding scsi controllers
            deviceChanges.AddRange(CreateScsiControllerConfigSpec(parameters, isVirtualAppliance).deviceChange);
            //adding nvme controllers
            deviceChanges.AddRange(CreateNVMeControllerConfigSpec(parameters).deviceChange);
            if (!isVirtualAppliance)
            {
                //FDD cannot be added to vapp
                deviceChanges.Add(CreateFloppySpec());
            }

            // The first accessible network from the host, or an empty string if there is none. It
            // is used as the default backing for created NICs.
            string networkName = configTarget != null ? GetNetworkName(configTarget) : String.Empty;
            //The network file name may have changed if this is a managed machine duplicate
            if (parameters.NetworkAdapters != null && parameters.NetworkAdapters.Any())
            {
                // When explicit adapters are given, one NIC is created per entry with its own
                // adapter type. EthernetAdapterCount and its cap of 10 are not applied on this
                // path.
                foreach (var nic in parameters.NetworkAdapters)
                {
                    var connectionName = nic.ConnectionName;
                    // An empty connection name from an appliance falls back to the host's first
                    // accessible network.
                    if (isVirtualAppliance && String.IsNullOrEmpty(connectionName))
                    {
                        // Vapp Infrastructure Location will not set connection names - instructions for empty name: physical adapter should be mapped automatically
                        connectionName = networkName;
                    }
                    deviceChanges.Add(CreateNicSpec(connectionName, EsxNetworkAdapterTypesSelector.GetNativeTypeByName(nic.AdapterType)));
                }
            }
            else
            {
                //When computeResource == null we cannot add NIC devices
                if (configTarget != null)
                {
                    //we cannot add NIC devices without knowing their names.
                    //When we are cloning and the source machine has no NIC or
                    //tests do not require name, we can safely pass empty strings.
                    if (networkName.Length > 0)
                    {
                        // Capped at 10, and the capped value is written back into parameters.
                        parameters.EthernetAdapterCount = GetValidEthernetAdapterCount(parameters.EthernetAdapterCount);
                        for (ushort i = 0; i < parameters.EthernetAdapterCount; i++)
                        {
                            deviceChanges.Add(CreateNicSpec(networkName, parameters.OperatingSystemFamily, is64Bit));
                        }
                    }
                }
            }

            // Appliances get neither a floppy nor a CD-ROM drive.
            if (!isVirtualAppliance)
            {
                //adding CD-ROMs
                var controller = GetIdeController(defaultDevices);
                // The CD-ROM is only added if the host's supported devices include an IDE
                // controller.
                if (controller != null)
                {
                    deviceChanges.Add(CreateCdrom(controller));
                }
            }

            // The machine UUID is taken from the parameters as given.
            var spec = new VirtualMachineConfigSpec { deviceChange = deviceChanges.ToArray()
                                                      , uuid = parameters.Uuid  // use specified Uuid
            };

            // location.DatastoreId must match one of computeResource.Datastores. The name of the
            // matching datastore is used below.
            var datastore = computeResource.Datastores.Where(x => x.Id == location.DatastoreId).FirstOrDefault();
            var fileInfo = new VirtualMachineFileInfo();
            // No separator is put between the datastore bracket and the machine name. For example,
            // datastore "ds1", name "vm1" and suffix "UDP" give "[ds1]vm1UDP".
            var machineDatastorePath = string.Format(CultureInfo.InvariantCulture, "[{0}]{1}{2}", datastore.Name, location.Name, String.IsNullOrEmpty(dataStorePathSuffix) ? string.Empty : dataStorePathSuffix);
            // For vSAN and VVOL datastores, the log, snapshot and suspend directories are left
            // unset. The path names only the datastore root, for example "[ds1]/".
            if (datastore.DiskType == "vsan" || datastore.DiskType == "VVOL")
            {
                fileInfo.logDirectory = null;
                fileInfo.snapshotDirectory = null;
                fileInfo.suspendDirectory = null;
                fileInfo.vmPathName = string.Format(CultureInfo.InvariantCulture, "[{0}]/", datastore.Name);
            }
            else
            {
                fileInfo.logDirectory = machineDatastorePath;
                fileInfo.snapshotDirectory = machineDatastorePath;
                fileInfo.suspendDirectory = machineDatastorePath;
                // With the example above, this gives "[ds1]vm1UDP/vm1.vmx". The .vmx file name
                // uses location.Name without the suffix.
                fileInfo.vmPathName = string.Format(CultureInfo.InvariantCulture, "{0}/{1}.vmx", machineDatastorePath, location.Name);
            }
            spec.files = fileInfo;
            spec.name = location.Name;

            SetupRamAndCpu(spec, parameters);
            SetupVersion(spec, location.VirtualMachineVersion);
            spec.guestId = GetGuestOsName(parameters.OperatingSystemFamily, is64Bit);
            ConfigureBootOptions(spec, location.VirtualMachineVersion, parameters);
            SetupEnable3dAcceleration(spec, parameters);
            SetupEnableSvgaAutodetect(spec, parameters);
            SetSmbiosAssetTag(spec, parameters);
            SetVirtualMachineStorageProfile(spec, location);

            if (isVirtualAppliance)
            {
                //TDCI-5621 enable uuids for the service machine, as it needs them to find disks.
                spec.flags = new VirtualMachineFlagInfo { diskUuidEnabled = true, diskUuidEnabledSpecified = true };
            }

            return spec;
        }

        /// <summary>
        /// Creates a DiskAdd spec.
        /// </summary>
        /// <param name="computeResource"></param>
        /// <param name="machineName">The name of the machine the disk will be added to.</param>
        /// <param name="diskName">The name of the disk to add.</param>
        /// <param name="dataStoreId">The ID of the datastore to create the disk on.</param>
        /// <param name="unitNumber">The SCSI disk unit number.</param>
        /// <param name="controllerKey">The controller key.</param>
        /// <param name="bytes">The number of bytes to create the disk with.</param>
        /// <param name="preallocate">if true, the disk will be formated, and all the
        /// sectors will be written to. Otherwise, only significant sectors will be written.</param>
        /// <param name="createFile">Flag indicating if the disk image for a new disk should be created at the time the disk is added to the machine.</param>
        /// <param name="storageProfileId">Identifier for a <see cref="PbmProfile"/>. When set to anything (even to empty string) will attach disk based on a storage profile. When null will force disk create that not based on a storage profile.</param>
        /// <returns>A new configuration instance, or null if specified parameters are not currently supported  by the specified <paramref name="computeResource">compute resource</paramref>.</returns>
        public static VirtualMachineConfigSpec CreateDiskAddSpec(IEsxComputeResource computeResource, string machineName, string diskName, string dataStoreId, uint unitNumber, int controllerKey, ulong bytes, bool preallocate, bool createFile, string storageProfileId = null)
        {
            List<VirtualDeviceConfigSpec> deviceChanges = new List<VirtualDeviceConfigSpec>();

            var datastore = computeResource.Datastores.FirstOrDefault(x => x.Id == dataStoreId);

            // Unlike CreateSpec, an unknown datastore ID is reported as a VcenterException here.
            if (datastore == null)
            {
                throw new VcenterException(SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.DatastoreNotFoundExep, dataStoreId));
            }

            // Paths use the datastore name in brackets directly followed by the folder. For
            // example, datastore "ds1", machine "vm1" and disk "disk1" give "[ds1]vm1/disk1.vmdk".
            var diskRoot = String.Format(CultureInfo.InvariantCulture, "[{0}]", datastore.Name);
            var diskPath = String.Format(CultureInfo.InvariantCulture, "{0}{1}/{2}.vmdk", diskRoot, machineName, diskName);

            // The unit number is passed on as int, in the range of the slot found by
            // FindNextDiskNumberAndController.
            deviceChanges.Add(CreateVirtualDisk(diskPath, controllerKey, bytes, (int)unitNumber, preallocate, createFile, storageProfileId));

            return new VirtualMachineConfigSpec { deviceChange = deviceChanges.ToArray() };
        }

        /// <summary>
        /// Creates a VirtualMachineConfigSpec to delete the virtual disk passed in to the spec.
        /// This should be done after the disk has been removed from the machine.
        /// </summary>
        /// <param name="disk">The disk to delete.</param>
        /// <returns>VirtualMachineConfigSpec with instructions to delete disk.</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1011:ConsiderPassingBaseTypesAsParameters", Justification = "only applies to disks")]
        public static VirtualMachineConfigSpec CreateDiskDeleteSpec(VirtualDisk disk)
        {
            var deviceChangeSpecs = new List<VirtualDeviceConfigSpec>();
            var spec = RemoveDeviceSpec(disk);
            // The destroy file operation removes the disk's file as well as detaching the device.
            spec.fileOperation = VirtualDeviceConfigSpecFileOperation.destroy;
            spec.fileOperationSpecified = true;
            // A device is needed to set a file that should be deleted.
            spec.device = disk;
            deviceChangeSpecs.Add(spec);

            return new VirtualMachineConfigSpec { deviceChange = deviceChangeSpecs.ToArray() };
        }

        /// <summary>
        /// Creates a spec to attach disks to a VM.
        /// </summary>
        /// <param name="disks">The disks to attach. These disks should be created by the
        /// EsxVirtualMachineDisk.GetVirtualDisk() function.</param>
        /// <returns>A new configuration instance, or null if specified parameters are not currently supported  by the specified <paramref name="computeResource">compute resource</paramref>.</returns>
        public static VirtualMachineConfigSpec CreateDiskAttachSpec(params VirtualDisk[] disks)
        {
            return new VirtualMachineConfigSpec
            {
                deviceChange = disks.Select(disk =>
                {
                     // Create a disk backing that differs from the one we are adding to the VM.
                     // We need to create new disk backing info because adding fails if
                     // VirtualDiskFlatVer2BackingInfo contains the filepath and this disk is not extent disk (has no parent)
                     var diskBacking = (VirtualDiskFlatVer2BackingInfo)disk.backing; //this is RAW disk backing info holding path
                     // A fresh backing carries over only the file name, disk mode and thin
                     // provisioning. Parent, UUID and other fields of the original backing are not
                     // sent with the add.
                     VirtualDiskFlatVer2BackingInfo newDiskBacking = new VirtualDiskFlatVer2BackingInfo
                    {
                        fileName = diskBacking.fileName,
                        diskMode = diskBacking.diskMode,
                        thinProvisioned = diskBacking.thinProvisioned,
                        thinProvisionedSpecified = diskBacking.thinProvisionedSpecified
                    };

                     // Key 0 marks this as a new device for the host to number. Capacity,
                     // controller and unit are copied from the given disk.
                     VirtualDisk diskToAttach = new VirtualDisk //this is disk to attach
                     {
                         backing = newDiskBacking,  //set new disk backing 
                         key = 0,
                         capacityInKB = disk.capacityInKB,
                         controllerKey = disk.controllerKey,
                         controllerKeySpecified = disk.controllerKeySpecified,
                         unitNumber = disk.unitNumber,
                         unitNumberSpecified = disk.unitNumberSpecified
                     };

                     return AddDeviceSpec(diskToAttach);
                 }).ToArray()
            };
        }

        /// <summary>
        /// Creates a configuration instance object for the <paramref name="disks"/>
        /// to detach them from a virtual machine.
        /// </summary>
        /// <param name="disks">The disks to detach.</param>
        /// <returns>A new configuration instance, or null if specified parameters are not currently supported  by the specified <paramref name="computeResource">compute resource</paramref>.</returns>
        public static VirtualMachineConfigSpec CreateDiskDetachSpec(params VirtualDisk[] disks)
        {
            // The devices are passed unchanged with a remove operation and no file operation, so
            // the disk files are kept.
            return new VirtualMachineConfigSpec { deviceChange = disks.Select(disk => RemoveDeviceSpec(disk)).ToArray() };
        }

        /// <summary>
        /// Creates a new, blank configuration instance with the specified RAM size.
        /// </summary>
        /// <param name="memoryMegabytes">The number of megabytes to allocate to the configuration.</param>
        /// <returns>A new configuration instance.</returns>
        public static VirtualMachineConfigSpec CreateMemoryConfigSpec(long memoryMegabytes)
        {
            // Only memory is set. Every other field in the spec is left unspecified.
            return new VirtualMachineConfigSpec { memoryMB = memoryMegabytes, memoryMBSpecified = true };
        }

        /// <summary>
        /// Creates a VirtualMachineConfigSpec object for creating a SCSI controller of the
        /// default type for the guest OS.
        /// </summary>
        /// <param name="parameters">Parameters to use for creation of the machine.</param>
        /// <param name="isVirtualAppliance">Boolean value indicating if LSI SAS controller should be created.</param>
        /// <returns>VirtualMachineConfigSpec with instructions to create controllers.</returns>
        public static VirtualMachineConfigSpec CreateScsiControllerConfigSpec(VirtualMachineParameters parameters, bool isVirtualAppliance)
        {
            List<VirtualDeviceConfigSpec> deviceChangeSpecs = new List<VirtualDeviceConfigSpec>();

            // Each non-NVMe entry in the mapping gets its own set of SCSI controllers, sized by
            // the number of disks in that entry.
            var nonNVMeDisksToStorageControllerMapping = parameters.DisksToStorageControllerMapping.Where(x => !IsNVMeController(x.Key)).ToList();

            for (int busNumber = 0, i = 0; i < nonNVMeDisksToStorageControllerMapping.Count; i++)
            {
                // Rounds up to whole controllers of 15 usable units (16 less the reserved unit 7):
                // (disks + 14) / 15. For example, 1 disk gives 1 controller, 15 disks give 1, 16
                // give 2, and an empty disk list gives none.
                int count = (nonNVMeDisksToStorageControllerMapping[i].Value.Count + MaxScsiDevicesPerController - 2) / (MaxScsiDevicesPerController - 1);
                for (int j = 0; j < count; j++)
                {
                    // Arguments are evaluated left to right, so the key is read before busNumber
                    // is incremented. Controllers get key 1/bus 0, then key 2/bus 1, and so on.
                    // busNumber is not reset between mapping entries, so bus numbers keep counting
                    // across them.
                    deviceChangeSpecs.Add(CreateScsiControllerSpec(busNumber + 1, busNumber++, parameters, isVirtualAppliance));
                }
            }

            return new VirtualMachineConfigSpec
            {
                deviceChange = deviceChangeSpecs.ToArray()
            };
        }


        /// <summary>
        /// Builds one NVMe controller add spec per NVMe entry in the disk-to-controller mapping.
        /// The number of disks in an entry does not change the controller count. Keys run 1..n and
        /// bus numbers run 0..n-1. An empty mapping gives an empty device list.
        /// </summary>
        public static VirtualMachineConfigSpec CreateNVMeControllerConfigSpec(VirtualMachineParameters parameters)
        {
            List<VirtualDeviceConfigSpec> deviceChangeSpecs = new List<VirtualDeviceConfigSpec>();

            var nVMeDisksToStorageControllerMapping = parameters.DisksToStorageControllerMapping.Where(x => IsNVMeController(x.Key)).ToList();

            for (int i = 0; i < nVMeDisksToStorageControllerMapping.Count; i++)
            {
                deviceChangeSpecs.Add(CreateNVMeControllerSpec(i + 1, i));
            }

            return new VirtualMachineConfigSpec
            {
                deviceChange = deviceChangeSpecs.ToArray()
            };
        }

        #endregion Create spec functions

        #region Support functions

        /// <summary>
        /// Gets the corresponding IDE controller virtual device.
        /// </summary>
        /// <param name="defaultDevices">The collection of available virtual devices.</param>
        /// <returns>The corresponding IDE controller virtual device.</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic", Justification = "Not helpful.")]
        private static VirtualDevice GetIdeController(IEnumerable<VirtualDevice> defaultDevices)
        {
            // Matches on the exact runtime type name, so a subclass of the IDE controller type is
            // not picked. Returns null if none is present.
            return defaultDevices.FirstOrDefault(device => device.GetType().Name.Equals("VirtualIDEController"));
        }

        /// <summary>
        /// Gets the accessible network backing name.
        /// </summary>
        /// <param name="configTarget">Virtual machine config target, containing information about possible network configurations.</param>
        /// <returns>The accessible network backing name.</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic", Justification = "Not helpful.")]
        private static string GetNetworkName(ConfigTarget configTarget)
        {
            string networkName = String.Empty;
            // Returns the first network the host marks as accessible. If there is none, or no
            // network list, it returns an empty string.
            if (configTarget.network != null)
            {
                foreach (var network in configTarget.network)
                {
                    NetworkSummary net = network.network;
                    if (net.accessible)
                    {
                        networkName = net.name;
                        break;
                    }
                }
            }

            return networkName;
        }

        /// <summary>
        /// Gets the Guest OS name.
        /// </summary>
        /// <param name="operatingSystemFamily">The OS family to determine the name from.</param>
        /// <param name="is64Bit">States if the system is 64bit or not.</param>
        /// <returns>The guest OS name.</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "It is just switch operator.")]
        private static string GetGuestOsName(OperatingSystemFamily operatingSystemFamily, bool is64Bit)
        {
            switch (operatingSystemFamily)
            {
                // Windows 2000 has no 64-bit guest type, so the x64 combination is rejected with
                // an exception.
                case OperatingSystemFamily.Windows2000:
                    if (is64Bit)
                    {
                        throw new VcenterException(VirtualizationLocalization.Windows2000DoesNotHaveX64Vers);
                    }

                    return "win2000ProGuest";
                case OperatingSystemFamily.WindowsXP:
                    return is64Bit ? "winXPPro64Guest" : "winXPProGuest";
                case OperatingSystemFamily.WindowsServer2003:
                case OperatingSystemFamily.WindowsServer2003R2:
                    return is64Bit ? "winNetEnterprise64Guest" : "winNetEnterpriseGuest";
                case OperatingSystemFamily.WindowsVista:
                    return is64Bit ? "winVista64Guest" : "winVistaGuest";
                case OperatingSystemFamily.WindowsServer2008:
                    return is64Bit ? "winLonghorn64Guest" : "winLonghornGuest";
                case OperatingSystemFamily.WindowsServer2008R2:
                    // Windows Server 2008 R2 exists only as 64-bit, so a 32-bit request is
                    // rejected.
                    if (!is64Bit)
                    {
                        throw new VcenterException(VirtualizationLocalization.WindowsServe2008R2DoesNotHaveX86Ver);
                    }

                    return "windows7Server64Guest";
                case OperatingSystemFamily.Windows7:
                    return is64Bit ? "windows7_64Guest" : "windows7Guest";
                case OperatingSystemFamily.Windows8:
                case OperatingSystemFamily.Windows80:
                    return is64Bit ? "windows8_64Guest" : "windows8Guest";
                case OperatingSystemFamily.Windows10:
                case OperatingSystemFamily.WindowsInsider:
                    return is64Bit ? "windows9_64Guest" : "windows9Guest";
                case OperatingSystemFamily.WindowsServer2012:
                case OperatingSystemFamily.WindowsServer2012R2:
                    // A 32-bit Server 2012 maps to the desktop Windows 8 guest type, because no
                    // 32-bit server entry is returned here.
                    return is64Bit ? "windows8Server64Guest" : "windows8Guest";
                case OperatingSystemFamily.WindowsServer2016:
                case OperatingSystemFamily.WindowsServer2019:
                case OperatingSystemFamily.WindowsInsiderServer:
                    // These server families always get the 64-bit guest type, whatever is64Bit
                    // says.
                    return "windows9Server64Guest";
                case OperatingSystemFamily.LinuxKernel2_4:
                    return is64Bit ? "otherLinux64Guest" : "otherLinuxGuest";
                case OperatingSystemFamily.Ubuntu:
                case OperatingSystemFamily.UbuntuEol:
                case OperatingSystemFamily.Debian:
                case OperatingSystemFamily.DebianEol:
                case OperatingSystemFamily.DebianLts:
                case OperatingSystemFamily.LinuxMint:
                    return is64Bit ? "debian6_64Guest" : "debian6Guest";
                case OperatingSystemFamily.UbuntuServer:
                case OperatingSystemFamily.UbuntuBionicBeaver:
                case OperatingSystemFamily.UbuntuCosmicCuttlefish:
                case OperatingSystemFamily.UbuntuDiscoDingo:
                case OperatingSystemFamily.UbuntuEosa:
                case OperatingSystemFamily.UbuntuServer16:
                case OperatingSystemFamily.UbuntuDesktop9XEosa:
                case OperatingSystemFamily.UbuntuServerEosa:
                case OperatingSystemFamily.MintDesktopVariantForUbuntu16:
                case OperatingSystemFamily.UbuntuServer19_04EoL:
                case OperatingSystemFamily.UbuntuServer20:
                case OperatingSystemFamily.UbuntuServer22:
                    return is64Bit ? "ubuntu64Guest" : "ubuntuGuest";
                case OperatingSystemFamily.FedoraLinux:
                case OperatingSystemFamily.FedoraLinux8x:
                case OperatingSystemFamily.FedoraLinux9x:
                case OperatingSystemFamily.RedHatEnterpriseLinux:
                    return is64Bit ? "rhel5_64Guest" : "rhel5Guest";
                case OperatingSystemFamily.RedHatEnterpriseLinux6:
                case OperatingSystemFamily.RedHatEnterpriseLinux6AsEoL:
                    return is64Bit ? "rhel6_64Guest" : "rhel6Guest";
                case OperatingSystemFamily.LinuxKernel3:
                case OperatingSystemFamily.RedHatLinux:
                case OperatingSystemFamily.RedHatEnterpriseLinux7:
                case OperatingSystemFamily.RedHatEnterpriseLinux8:
                case OperatingSystemFamily.RedHatLinux6:
                case OperatingSystemFamily.FedoraLinux15:
                case OperatingSystemFamily.FedoraLinux17:
                    return is64Bit ? "rhel7_64Guest" : "rhel7Guest";
                case OperatingSystemFamily.CentOS5:
                case OperatingSystemFamily.CentOS6:
                case OperatingSystemFamily.CentOS7:
                case OperatingSystemFamily.CentOSLinux5:
                case OperatingSystemFamily.CentOS:
                case OperatingSystemFamily.CentOS8:
                case OperatingSystemFamily.CentOSStream:
                case OperatingSystemFamily.CentOS7Eol:
                    return is64Bit ? "centos64Guest" : "centosGuest";
                case OperatingSystemFamily.OracleLinux4:
                case OperatingSystemFamily.OracleLinux5:
                case OperatingSystemFamily.OracleLinux6:
                case OperatingSystemFamily.OracleLinux64:
                case OperatingSystemFamily.OracleLinuxVirtual:
                    return is64Bit ? "oracleLinux64Guest" : "oracleLinuxGuest";
                case OperatingSystemFamily.Suse10:
                case OperatingSystemFamily.Suse11:
                case OperatingSystemFamily.Suse11x:
                    return is64Bit ? "suse64Guest" : "suseGuest";
                case OperatingSystemFamily.Dos:
                case OperatingSystemFamily.Sles10:
                case OperatingSystemFamily.SusePro10:
                case OperatingSystemFamily.Sles11:
                case OperatingSystemFamily.SusePro11:
                case OperatingSystemFamily.Sles12:
                case OperatingSystemFamily.Sles12x:
                case OperatingSystemFamily.SusePro12:
                    return is64Bit ? "sles64Guest" : "slesGuest";
                default:
                    // Any family not listed, including new enum values, falls back to the generic
                    // guest type.
                    return is64Bit ? "otherGuest64" : "otherGuest";
            }
        }

        /// <summary>
        /// Setups the RAM and CPU properties of the virtual machine.
        /// </summary>
        /// <param name="virtualMachineConfigSpec">The virtual machine spec to setup.</param>
        /// <param name="parameters">Virtual machine parameters which sets how configuration will be done.</param>
        private static void SetupRamAndCpu(VirtualMachineConfigSpec virtualMachineConfigSpec, VirtualMachineParameters parameters)
        {
            virtualMachineConfigSpec.memoryMB = parameters.RamMegabytes;
            virtualMachineConfigSpec.memoryMBSpecified = true;

            // numCPUs is the total of sockets × cores. For example, 2 processors with 4 cores each
            // give numCPUs 8 and numCoresPerSocket 4.
            int processorCount = parameters.ProcessorCount * (int)parameters.CoresPerProcessor;
            virtualMachineConfigSpec.numCPUs = processorCount;
            virtualMachineConfigSpec.numCPUsSpecified = true;

            virtualMachineConfigSpec.numCoresPerSocket = (int)parameters.CoresPerProcessor;
            virtualMachineConfigSpec.numCoresPerSocketSpecified = true;

            // Enable support for 64bit guests on a Host OS that is 32bit
            if (parameters.ExtendedHypervisorNeeded)
            {
                // Existing entries for these two keys are dropped before they are added again, so
                // repeated calls leave one entry of each. Entries with a null key are dropped too.
                List<OptionValue> extraConfig = virtualMachineConfigSpec.extraConfig == null ? new List<OptionValue>() : virtualMachineConfigSpec.extraConfig.Where(c => c.key != null && !c.key.Equals(VhvEnableSetting, StringComparison.OrdinalIgnoreCase) && !c.key.Equals(HypervisorCpuIdSetting, StringComparison.OrdinalIgnoreCase)).ToList();
                extraConfig.Add(new OptionValue
                {
                    key = VhvEnableSetting,
                    value = "TRUE"
                });
                extraConfig.Add(new OptionValue
                {
                    key = HypervisorCpuIdSetting,
                    value = "FALSE"
                });
                virtualMachineConfigSpec.extraConfig = extraConfig.ToArray();
            }
        }

        /// <summary>
        /// Enables 3D acceleration based on parameters.
        /// </summary>
        /// <param name="virtualMachineConfigSpec"></param>
        /// <param name="parameters"></param>
        private static void SetupEnable3dAcceleration(VirtualMachineConfigSpec virtualMachineConfigSpec, VirtualMachineParameters parameters)
        {
            const BiosType requiredBiosType = BiosType.Uefi;
            // Relies on the enum declaration order. Only Ubuntu families declared at or after
            // UbuntuServer16 get 3D acceleration, and only with UEFI firmware.
            const OperatingSystemFamily minimumOsFamily = OperatingSystemFamily.UbuntuServer16;

            if (parameters.SystemBiosType == requiredBiosType)
            {
                if (parameters.OperatingSystemFamily.IsUbuntu() && parameters.OperatingSystemFamily >= minimumOsFamily)
                {
                    SetExtraConfigOption(virtualMachineConfigSpec, Acceleration3dEnableSetting, "TRUE");
                }
            }
        }
        #endregion Support functions

        /// <summary>
        /// Setups value for SVGA detection of colors.
        /// </summary>
        /// <param name="virtualMachineConfigSpec">The virtual machine spec.</param>
        /// <param name="parameters">Virtual machine parameters which sets how configuration will be done.</param>
        private static void SetupEnableSvgaAutodetect(VirtualMachineConfigSpec virtualMachineConfigSpec, VirtualMachineParameters parameters)
        {
            const BiosType requiredBiosType = BiosType.Uefi;

            if (parameters.SystemBiosType == requiredBiosType)
            {
                // Applies to any Linux family, but only with UEFI firmware.
                if (parameters.OperatingSystemFamily.IsLinux())
                {
                    SetExtraConfigOption(virtualMachineConfigSpec, SvgaAutodetect, "TRUE");
                }
            }
        }

        /// <summary>
        /// Setups value for of SMBIOS asset tag.
        /// </summary>
        /// <param name="virtualMachineConfigSpec">The virtual machine spec.</param>
        /// <param name="parameters">Virtual machine parameters which sets how configuration will be done.</param>
        private static void SetSmbiosAssetTag(VirtualMachineConfigSpec virtualMachineConfigSpec, VirtualMachineParameters parameters)
        {
            // A null or empty asset tag leaves any existing tag entry in the spec untouched.
            if (!string.IsNullOrEmpty(parameters.AssetTag))
            {
                SetExtraConfigOption(virtualMachineConfigSpec, SmbiosAssetTagSetting, parameters.AssetTag);
            }
        }

        /// <summary>
        /// Setups a custom extra config setting.
        /// </summary>
        /// <param name="virtualMachineConfigSpec">The virtual machine spec.</param>
        /// <param name="optionName">The option name.</param>
        /// <param name="optionValue">The value to set.</param>
        private static void SetExtraConfigOption(VirtualMachineConfigSpec virtualMachineConfigSpec, string optionName, string optionValue)
        {
            // Replaces any entry with the same key, compared case-insensitively, so each option
            // appears once. Entries with a null key are dropped while copying.
            List<OptionValue> extraConfig = virtualMachineConfigSpec.extraConfig == null 
                ? new List<OptionValue>()
                : virtualMachineConfigSpec.extraConfig.Where(c => c.key != null && !c.key.Equals(optionName, StringComparison.OrdinalIgnoreCase))
                                                      .ToList();

            extraConfig.Add(new OptionValue { key = optionName, value = optionValue });
            virtualMachineConfigSpec.extraConfig = extraConfig.ToArray();
        }

        /// <summary>
        /// Setup the virtual machine version.
        /// </summary>
        /// <param name="virtualMachineConfigSpec">Setup the virtual machine version to this spec.</param>
        /// <param name="version">The version to set.</param>
        private static void SetupVersion(VirtualMachineConfigSpec virtualMachineConfigSpec, string version)
        {
            // With no version, spec.version is left unset. In the delta spec, this leaves the
            // existing hardware version in place.
            if (!string.IsNullOrEmpty(version))
            {
                virtualMachineConfigSpec.version = version;
            }
        }

        /// <summary>
        /// Creates a CD-ROM Virtual Device Spec.
        /// </summary>
        /// <param name="ideController">The IDE controller to attach the CD-ROM device to.</param>
        /// <returns>The newly created Virtual Device Spec.</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic", Justification = "Not helpful.")]
        private static VirtualDeviceConfigSpec CreateCdrom(VirtualDevice ideController)
        {
            var cdromBacking = new VirtualCdromAtapiBackingInfo { useAutoDetect = true, useAutoDetectSpecified = true, deviceName = "/dev/scd0" };
            // The CD-ROM always uses key 20 and unit 0 on the IDE controller.
            var cdrom = new VirtualCdrom { backing = cdromBacking, key = 20, controllerKey = ideController.key, controllerKeySpecified = true, unitNumber = 0, unitNumberSpecified = true };
            var spec = AddDeviceSpec(cdrom);

            return spec;
        }

        /// <summary>
        /// Creates a NIC Virtual Device Spec.
        /// </summary>
        /// <param name="networkName">Name of the backing network.</param>
        /// <param name="family">Operating system family.</param>
        /// <param name="is64Bit">if true, 64-bit supporting NIC will be created.</param>
        /// <returns>The newly created Virtual Device Spec.</returns>
        private static VirtualDeviceConfigSpec CreateNicSpec(string networkName, OperatingSystemFamily family, bool is64Bit)
        {
            VirtualEthernetCard nic;
            // Relies on enum order. Any family declared after WindowsXP, or any 64-bit system,
            // gets an E1000 card, and the rest get PCNet32.
            if (is64Bit || family > OperatingSystemFamily.WindowsXP)
            {
                nic = new VirtualE1000();
            }
            else
            {
                nic = new VirtualPCNet32();
            }

            var nicBacking = new VirtualEthernetCardNetworkBackingInfo { deviceName = networkName };
            nic.addressType = "generated";
            nic.backing = nicBacking;
            // Every NIC built here uses key 4, including when several are added in one spec.
            nic.key = 4;
            var spec = AddDeviceSpec(nic);

            return spec;
        }

        /// <summary>
        /// Creates a NIC Virtual Device Spec.
        /// </summary>
        /// <param name="networkName">Name of the backing network.</param>
        /// <param name="nic">An existing ethernet type will be configured</param>
        /// <returns>The newly created Virtual Device Spec.</returns>
        private static VirtualDeviceConfigSpec CreateNicSpec(string networkName, VirtualEthernetCard nic)
        {
            var nicBacking = new VirtualEthernetCardNetworkBackingInfo { deviceName = networkName };
            nic.addressType = "generated";
            nic.backing = nicBacking;
            nic.key = 4; //negative keys will cause creation to fail
            var spec = AddDeviceSpec(nic);
            return spec;
        }

        /// <summary>
        /// Creates a spec to delete a device.
        /// </summary>
        /// <param name="device">The device to remove.</param>
        /// <returns>The device spec.</returns>
        private static VirtualDeviceConfigSpec RemoveDeviceSpec(VirtualDevice device)
        {
            var spec = new VirtualDeviceConfigSpec { device = device, operation = VirtualDeviceConfigSpecOperation.remove, operationSpecified = true };
            return spec;
        }

        /// <summary>
        /// Creates a spec to add a device.
        /// </summary>
        /// <param name="device">The device to add.</param>
        /// <returns>The device spec.</returns>
        private static VirtualDeviceConfigSpec AddDeviceSpec(VirtualDevice device)
        {
            var spec = new VirtualDeviceConfigSpec { device = device, operation = VirtualDeviceConfigSpecOperation.add, operationSpecified = true };
            return spec;
        }

        /// <summary>
        /// Creates a spec to edit a device.
        /// </summary>
        /// <param name="device">The device to edit.</param>
        /// <returns>The device spec.</returns>
        private static VirtualDeviceConfigSpec EditDeviceSpec(VirtualDevice device)
        {
            var spec = new VirtualDeviceConfigSpec { device = device, operation = VirtualDeviceConfigSpecOperation.edit, operationSpecified = true };
            return spec;
        }

        /// <summary>
        /// Creates a Floppy Virtual Device Spec.
        /// </summary>
        /// <returns>The newly created Virtual Device Spec.</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic", Justification = "Not helpful.")]
        private static VirtualDeviceConfigSpec CreateFloppySpec()
        {
            var floppyDevice = new VirtualFloppy();
            var deviceBacking = new VirtualFloppyDeviceBackingInfo { deviceName = "/dev/fd0" };
            floppyDevice.backing = deviceBacking;
            // Fixed key 3 for the floppy. No controller is set for it.
            floppyDevice.key = 3;

            var diskDeviceSpec = new VirtualDeviceConfigSpec { device = floppyDevice, operation = VirtualDeviceConfigSpecOperation.add, operationSpecified = true };
            return diskDeviceSpec;
        }

        /// <summary>
        /// Creates a SCSI Controller Virtual Device Spec.
        /// </summary>
        /// <param name="controllerKey">The controller key.</param>
        /// <param name="busNumber">Bus of the underlying subsystem.</param>
        /// <param name="parameters">Virtual machine parameters which sets how configuration will be done.</param>
        /// <param name="isVirtualAppliance">Boolean value indicating if LSI SAS controller should be created.</param>
        /// <returns>The newly created Virtual Device Spec.</returns>
        private static VirtualDeviceConfigSpec CreateScsiControllerSpec(int controllerKey, int busNumber, VirtualMachineParameters parameters, bool isVirtualAppliance)
        {
            VirtualSCSIController controller;

            // LSI SAS where required or for ATA buses outside the Windows XP family, then paravirtual, otherwise LSI Logic
            if (IsLsiSasController(parameters, isVirtualAppliance) || (IsIdeController(parameters) && !parameters.OperatingSystemFamily.IsWindowsXPFamily()))
            {
                controller = new VirtualLsiLogicSASController();
            }
            else if (IsParavirtualController(parameters))
            {
                controller = new ParaVirtualSCSIController();
            }
            else
            {
                controller = new VirtualLsiLogicController();
            }

            controller.busNumber = busNumber;
            controller.key = controllerKey;
            // The bus is never shared between machines.
            controller.sharedBus = VirtualSCSISharing.noSharing;

            var controllerSpec = new VirtualDeviceConfigSpec
            {
                device = controller,
                operation = VirtualDeviceConfigSpecOperation.add,
                operationSpecified = true
            };

            return controllerSpec;
        }

        /// <summary>
        /// Creates a NVMe Controller Virtual Device Spec.
        /// </summary>
        /// <param name="controllerKey">The controller key.</param>
        /// <param name="busNumber">Bus of the underlying subsystem.</param>
        /// <returns>The newly created Virtual Device Spec.</returns>
        private static VirtualDeviceConfigSpec CreateNVMeControllerSpec(int controllerKey, int busNumber)
        {
            VirtualNVMEController controller;

            controller = new VirtualNVMEController();

            controller.busNumber = busNumber;
            controller.key = controllerKey;

            var controllerSpec = new VirtualDeviceConfigSpec
            {
                device = controller,
                operation = VirtualDeviceConfigSpecOperation.add,
                operationSpecified = true
            };

            return controllerSpec;
        }

        /// <summary>
        /// Determines if we need LSI SAS type controller.
        /// </summary>
        /// <param name="parameters">Virtual machine parameters which define controller type.</param>
        /// <param name="isVirtualAppliance">Boolean value indicating if LSI SAS controller should be created.</param>
        /// <returns></returns>
        private static bool IsLsiSasController(VirtualMachineParameters parameters, bool isVirtualAppliance)
        {
            if (parameters.BusType == StorageBusType.SAS)
            {
                return true;
            }
            
            // Relies on enum order. Windows families declared at or after WindowsServer2008
            // default to LSI SAS, except in a virtual appliance.
            if (!isVirtualAppliance && parameters.OperatingSystemFamily.IsWindows() && parameters.OperatingSystemFamily >= OperatingSystemFamily.WindowsServer2008)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Determines if we need IDE type controller.
        /// </summary>
        /// <param name="parameters">Virtual machine parameters which define controller type.</param>
        /// <returns></returns>
        private static bool IsIdeController(VirtualMachineParameters parameters)
        {
            return parameters.BusType == StorageBusType.ATA || parameters.BusType == StorageBusType.ATAPI;
        }

        /// <summary>
        /// Determines if we need Para Virtual type controller.
        /// </summary>
        /// <param name="parameters">Virtual machine parameters which define controller type.</param>
        /// <returns></returns>
        private static bool IsParavirtualController(VirtualMachineParameters parameters)
        {
            return parameters.BusType == StorageBusType.Virtual;
        }

        /// <summary>
        /// True only for the NVMe bus type. Every other bus type, including Unknown, is handled as
        /// SCSI by the callers.
        /// </summary>
        private static bool IsNVMeController(StorageBusType busType)
        {
            return busType == StorageBusType.NVMe;
        }

        /// <summary>
        /// Modifies boot options based on parameters.
        /// </summary>
        /// <param name="virtualMachineConfigSpec">The virtual machine spec.</param>
        /// <param name="version">Virtual machine hardware version.</param>
        /// <param name="parameters">Virtual machine parameters which define bios settings.</param>
        private static void ConfigureBootOptions(VirtualMachineConfigSpec virtualMachineConfigSpec, string version, VirtualMachineParameters parameters)
        {
            // Without UEFI, neither firmware nor boot options are set, so a delta spec keeps the
            // machine's current firmware.
            if (parameters.SystemBiosType != BiosType.Uefi)
            {
                return;
            }

            virtualMachineConfigSpec.firmware = EfiFirmware;

            // Secure boot only available for hardware version 13 and above
            // (Virtual Machine Hardware Versions)
            if (string.IsNullOrEmpty(version) || int.Parse(version.Substring(4), CultureInfo.InvariantCulture) < MinVersionSupportingSecureBoot)
            {
                return;
            }

            // efiSecureBootEnabledSpecified follows the flag. When secure boot is not requested,
            // the field is not sent at all, rather than being sent as false.
            virtualMachineConfigSpec.bootOptions = new VirtualMachineBootOptions
            {
                efiSecureBootEnabled = parameters.SecureBootEnabled,
                efiSecureBootEnabledSpecified = parameters.SecureBootEnabled,
            };
        }

        /// <summary>
        /// Gets number of ethernet adapters that will be used to create VM.
        /// </summary>
        /// <param name="adapterCountFromParameters">Number of ethernet adapters provided in VM parameters.</param>
        /// <returns>Number of ethernet adapters that are supported for ester.</returns>
        private static ushort GetValidEthernetAdapterCount(ushort adapterCountFromParameters)
        {
            const ushort maxAllowedEthernetAdaptersCount = 10;
            // ESXi machines take at most 10 adapters. For example, a request for 12 yields 10 and
            // logs the reduction.
            if (adapterCountFromParameters > maxAllowedEthernetAdaptersCount)
            {
                _logger.Debug("Number of ethernet adapters {0} exceeds the maximum for esxi {1}", adapterCountFromParameters, maxAllowedEthernetAdaptersCount);
                return maxAllowedEthernetAdaptersCount;
            }

            return adapterCountFromParameters;
        }
    }
}
