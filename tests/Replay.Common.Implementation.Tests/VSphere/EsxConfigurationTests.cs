/*
 * Checks how ESXi machine settings become vSphere objects: the creation spec built from
 * VirtualMachineParameters, placement of disks on SCSI and NVMe controllers, the choice of network
 * adapter types and datastores, and the stored connection timeouts. The compute resource and
 * datastores are Moq mocks built by the two helpers at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Moq;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Virtualization.ESXi;
using Replay.Common.Implementation.Virtualization.ESXi;
using Replay.Common.Implementation.Virtualization.ESXi.Configuring;
using Replay.Common.Implementation.Virtualization.VSphereApi;
using Replay.ServiceHost.Implementation.Configuration;
using VimApi;
using Xunit;

namespace Replay.Common.Implementation.Tests.VSphere
{
    public class EsxConfigurationTests
    {
        [Fact]
        public void BuildsTheCreationSpecOfAUefiLinuxMachine()
        {
            var parameters = new VirtualMachineParameters
            {
                Uuid = "4231c4f0-0000-0000-0000-000000000001",
                RamMegabytes = 2048,
                ProcessorCount = 2,
                CoresPerProcessor = 1,
                EthernetAdapterCount = 12,
                OperatingSystemFamily = OperatingSystemFamily.UbuntuServer20,
                OperatingSystemArchitecture = ProcessorArchitecture.x64,
                BusType = StorageBusType.Virtual,
                SystemBiosType = BiosType.Uefi,
                SecureBootEnabled = true
            };
            // Disk 0 goes to SCSI and disk 1 to NVMe, so the spec holds one controller of each
            // kind, SCSI first.
            parameters.DisksToStorageControllerMapping[StorageBusType.Scsi] = new uint[] { 0 };
            parameters.DisksToStorageControllerMapping[StorageBusType.NVMe] = new uint[] { 1 };
            var location = new EsxVirtualMachineLocation { Name = "app01", DatastoreId = "datastore-1", VirtualMachineVersion = "vmx-13" };

            VirtualMachineConfigSpec spec = EsxVirtualMachineConfiguration.CreateSpec(ComputeResource(), parameters, location, false);

            // Ubuntu 20 on x64 maps to the 64-bit Ubuntu guest id, and UEFI with secure boot
            // becomes the efi firmware with the secure boot option set.
            Assert.Equal("ubuntu64Guest", spec.guestId);
            Assert.Equal("efi", spec.firmware);
            Assert.True(spec.bootOptions.efiSecureBootEnabled);
            Assert.Equal(new[] { "mks.enable3d", "svga.autodetect" }, spec.extraConfig.Select(o => o.key));
            // The path joins the name of the datastore whose id the location gives with the
            // machine name as folder and file name.
            Assert.Equal("[ds1]app01/app01.vmx", spec.files.vmPathName);
            VirtualDevice[] devices = spec.deviceChange.Select(c => c.device).ToArray();
            Assert.IsType<ParaVirtualSCSIController>(devices[0]);
            Assert.IsType<VirtualNVMEController>(devices[1]);
            // Twelve adapters were asked for but only 10 are created, so the count is capped.
            Assert.Equal(10, devices.OfType<VirtualE1000>().Count());
            // The CD-ROM hangs off key 200, the IDE controller the compute resource reports as
            // supported.
            Assert.Equal(200, devices.OfType<VirtualCdrom>().Single().controllerKey);
            Assert.Single(devices.OfType<VirtualFloppy>());

            parameters.OperatingSystemFamily = OperatingSystemFamily.Windows2000;
            // Switching only the family to Windows 2000 makes CreateSpec throw VcenterException.
            Assert.Throws<VcenterException>(() => EsxVirtualMachineConfiguration.CreateSpec(ComputeResource(), parameters, location, false));
        }

        [Fact]
        public void GivesSixteenScsiDisksControllersEnoughForAllOfThem()
        {
            var parameters = new VirtualMachineParameters { OperatingSystemFamily = OperatingSystemFamily.WindowsServer2019 };
            parameters.DisksToStorageControllerMapping[StorageBusType.Scsi] = Enumerable.Range(0, 16).Select(n => (uint)n).ToList();
            var devices = EsxVirtualMachineConfiguration.CreateScsiControllerConfigSpec(parameters, false).deviceChange.Select(c => c.device).ToList();
            // For this guest every controller created is LSI Logic SAS.
            Assert.All(devices, d => Assert.IsType<VirtualLsiLogicSASController>(d));

            var slots = new List<Tuple<int, int>>();
            for (int disk = 0; disk < 16; disk++)
            {
                // The configuration is rebuilt from the device list on each pass, and each found
                // slot is filled with a disk before the next search, so every search sees the
                // disks placed so far.
                var configuration = new EsxVirtualMachineConfiguration(new VirtualMachineConfigInfo { hardware = new VirtualHardware { device = devices.ToArray() } });
                // Item1 is the controller key and Item2 the unit number on it.
                Tuple<int, int> slot = configuration.FindNextDiskNumberAndController(StorageBusType.Auto);
                slots.Add(slot);
                devices.Add(new VirtualDisk { key = 2000 + disk, controllerKey = slot.Item1, unitNumber = slot.Item2 });
            }

            // The first 15 disks take controller key 1, units 0 to 15 with unit 7 skipped; that
            // controller is then full, so the sixteenth goes to unit 0 of controller key 2.
            Assert.Equal(Enumerable.Range(0, 16).Where(u => u != 7).Select(u => Tuple.Create(1, u)), slots.Take(15));
            Assert.Equal(Tuple.Create(2, 0), slots[15]);
            var nvme = new EsxVirtualMachineConfiguration(new VirtualMachineConfigInfo { hardware = new VirtualHardware { device = devices.ToArray() } });
            // With no NVMe controller among the devices, asking for an NVMe slot throws.
            Assert.Throws<VcenterException>(() => nvme.FindNextDiskNumberAndController(StorageBusType.NVMe));
        }

        [Fact]
        public void ChoosesNetworkAdaptersAndDatastores()
        {
            var esx67 = new Version(6, 7, 0, 8169922);
            // For one host build the list depends on the guest: 64-bit Windows Server 2016 gets
            // E1000e first, 64-bit Ubuntu gets VMXNET 2 (Enhanced) instead of E1000e, and 32-bit
            // Windows XP gets only two types.
            Assert.Equal(new[] { "E1000e", "E1000", "Flexible", "VMXNET 3" },
                EsxNetworkAdapterTypesSelector.GetNetworkAdapterTypes(esx67, new AgentMetadata { OSVersion = OperatingSystemFamily.WindowsServer2016, OSArchitecture = ProcessorArchitecture.x64 }));
            Assert.Equal(new[] { "E1000", "Flexible", "VMXNET 2 (Enhanced)", "VMXNET 3" },
                EsxNetworkAdapterTypesSelector.GetNetworkAdapterTypes(esx67, new AgentMetadata { OSVersion = OperatingSystemFamily.UbuntuServer22, OSArchitecture = ProcessorArchitecture.x64 }));
            Assert.Equal(new[] { "Flexible", "VMXNET 2 (Enhanced)" },
                EsxNetworkAdapterTypesSelector.GetNetworkAdapterTypes(esx67, new AgentMetadata { OSVersion = OperatingSystemFamily.WindowsXP, OSArchitecture = ProcessorArchitecture.x86 }));
            // The older host build yields no types at all.
            Assert.Empty(EsxNetworkAdapterTypesSelector.GetNetworkAdapterTypes(new Version(4, 1, 0, 800380), new AgentMetadata { OSVersion = OperatingSystemFamily.Windows7 }));
            // Name lookup ignores case: "vmxnet 3" finds the VMXNET 3 type.
            Assert.IsType<VirtualVmxnet3>(EsxNetworkAdapterTypesSelector.GetNativeTypeByName("vmxnet 3"));
            Assert.Equal("E1000e", EsxNetworkAdapterTypesSelector.GetNetworkAdapterFriendlyName(new VirtualE1000e()));

            var small = Datastore("datastore-1");
            var large = Datastore("datastore-2");
            // Free space per datastore: 60 for datastore-1 and 200 for datastore-2; the default
            // datastore-9 has no entry.
            var free = new Dictionary<IEsxDatastore, ulong> { { small.Object, 60 }, { large.Object, 200 } };
            var location = new VmwareEsxVirtualMachineLocation("vc", 443, "u", "p", "datastore-9", "pool", "cr", "dc", "vm") { AllocationPolicy = VmwareEsxDiskAllocation.Variable };
            location.DiskStorageMappings.Add(new VmwareEsxDiskStorageMapping { DiskNumber = 1, DatastoreId = "datastore-2" });
            // With variable allocation, disk 1 follows its explicit mapping and disk 2, which has
            // none, stays on the default.
            Assert.Equal("datastore-2", EsxDataStoreSelector.GetDataStoreId(1, "datastore-9", 50, location, free));
            Assert.Equal("datastore-9", EsxDataStoreSelector.GetDataStoreId(2, "datastore-9", 50, location, free));
            location.AllocationPolicy = VmwareEsxDiskAllocation.Fixed;
            // With fixed allocation and 50 needed, disk 2 moves off the default to datastore-1
            // with 60 free; with 200 needed it stays on the default, even though datastore-2 has
            // exactly 200.
            Assert.Equal("datastore-1", EsxDataStoreSelector.GetDataStoreId(2, "datastore-9", 50, location, free));
            Assert.Equal("datastore-9", EsxDataStoreSelector.GetDataStoreId(2, "datastore-9", 200, location, free));
        }

        [Fact]
        public void ReadsConnectionTimeoutsAndFillsInThoseAnOlderVersionDidNotStore()
        {
            string folder = Path.Combine(Path.GetTempPath(), "esx-settings-" + Guid.NewGuid());
            try
            {
                Directory.CreateDirectory(folder);
                string file = Path.Combine(folder, EsxConnectionConfigurationService.ConfigurationNamespace + ".xml");
                const string Xml = "<esxConnectionConfiguration xmlns=\"http://backupvendor.example/management/api/2010/05\">{0}</esxConnectionConfiguration>";
                // An empty element holds no timeout values, so reading falls back to 10 minutes
                // and 6 seconds.
                File.WriteAllText(file, string.Format(Xml, string.Empty));
                var service = new EsxConnectionConfigurationService(new ConfigurationService(folder));
                // Initialize is called on each service before ReadConfiguration.
                service.Initialize();
                Assert.Equal(TimeSpan.FromMinutes(10), service.ReadConfiguration().VimServiceTimeout);
                Assert.Equal(TimeSpan.FromSeconds(6), service.ReadConfiguration().VimServiceGetInfoTimeout);

                // The values use XML duration syntax: PT30S is 30 seconds and PT20M is 20 minutes.
                File.WriteAllText(file, string.Format(Xml, "<vimServiceGetInfoTimeout>PT30S</vimServiceGetInfoTimeout><vimServiceTimeout>PT20M</vimServiceTimeout>"));
                var configured = new EsxConnectionConfigurationService(new ConfigurationService(folder));
                configured.Initialize();
                Assert.Equal(TimeSpan.FromMinutes(20), configured.ReadConfiguration().VimServiceTimeout);
                Assert.Equal(TimeSpan.FromSeconds(30), configured.ReadConfiguration().VimServiceGetInfoTimeout);
            }
            finally
            {
                // The temp folder is removed even when an assertion fails.
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// The mock offers two networks, one of them not accessible, one IDE controller with key
        /// 200, and the single datastore datastore-1.
        /// </summary>
        private static IEsxComputeResource ComputeResource()
        {
            var computeResource = new Mock<IEsxComputeResource>();
            computeResource.Setup(c => c.GetBackingPhysicalDevices()).Returns(new ConfigTarget
            {
                network = new[] { new VirtualMachineNetworkInfo { network = new NetworkSummary { name = "Offline", accessible = false } }, new VirtualMachineNetworkInfo { network = new NetworkSummary { name = "LAN", accessible = true } } }
            });
            computeResource.Setup(c => c.GetSupportedVirtualDevices()).Returns(new VirtualDevice[] { new VirtualIDEController { key = 200 } });
            Mock<IEsxDatastore> datastore = Datastore("datastore-1");
            computeResource.Setup(c => c.Datastores).Returns(new[] { datastore.Object });
            return computeResource.Object;
        }

        /// <summary>
        /// Every datastore made here is named ds1 with disk type VMFS, whatever id it is given,
        /// which is where the [ds1] in the spec's file path comes from.
        /// </summary>
        private static Mock<IEsxDatastore> Datastore(string id)
        {
            var datastore = new Mock<IEsxDatastore>();
            datastore.Setup(d => d.Id).Returns(id);
            datastore.Setup(d => d.Name).Returns("ds1");
            datastore.Setup(d => d.DiskType).Returns("VMFS");
            return datastore;
        }
    }
}
