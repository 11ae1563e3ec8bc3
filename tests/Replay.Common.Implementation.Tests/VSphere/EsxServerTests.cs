/*
 * Tests the ESXi/vCenter server wrapper end to end against a VSphereLab that serves its inventory
 * on localhost at lab.Port. Each test first seeds lab.Inventory with hosts, datastores, machines,
 * files or licences. It then connects through lab.Connect or a factory-made server, calls the
 * wrapper, and reads the inventory back to see what the call changed. Two tests use reflection to
 * reach private members, to check how update polling stops and how file URIs are built. The
 * storage-policy test also registers a PbmInventory under the lab's authority through PbmLab, for
 * the span of its using block.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.Storage.Pbm;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Virtualization.ESXi;
using Replay.Common.Contracts.Virtualization.VSphereApi;
using Replay.Common.Implementation.Virtualization;
using Replay.Common.Implementation.Virtualization.VSphereApi;
using SpbmProxyService;
using VimApi;
using Xunit;

namespace Replay.Common.Implementation.Tests.VSphere
{
    public class EsxServerTests
    {
        /// <summary>
        /// Covers the read side: summary, refresh, lookups and URIs on a connected server, then
        /// GetInfo and Connect on servers that are not connected.
        /// </summary>
        [Fact]
        public void ConnectsLoadsTheInventoryAndProbesTheServer()
        {
            using (var lab = new VSphereLab())
            {
                // The VM is added before Connect so that it is already in the inventory the
                // connection loads.
                ManagedObjectReference vm = lab.Inventory.AddVirtualMachine(lab.Host, lab.Datastore, "web01");
                IEsxServerInternal server = lab.Connect();

                EsxServerSummary summary = server.GetSummary();
                Assert.False(summary.IsVcenter);
                // The lab host reports two processors of 6 cores each. The cast is needed because
                // NumberOfCores is not an int.
                Assert.Equal(new[] { 6, 6 }, summary.Processors.Select(p => (int)p.NumberOfCores));
                Assert.Equal(2400, summary.Processors[0].ClockSpeed);
                // Refresh reloads the inventory. The processor count staying at 2 shows that a
                // reload replaces the processor list instead of appending to it.
                server.Refresh();
                Assert.Equal(2, server.GetSummary().Processors.Count);
                // The nested Assert.Single calls also pin the shape of the lab: one datacenter,
                // holding one compute resource.
                EsxComputeResourceSummary host = Assert.Single(Assert.Single(summary.Datacenters).ComputeResources);
                Assert.Equal("ds1", Assert.Single(host.Datastores).Name);
                Assert.Equal("web01", Assert.Single(Assert.Single(host.ResourcePools).VirtualMachines).Name);
                Assert.Equal(EsxHostSystemConnectionState.connected, Assert.Single(host.EsxHostSystems).ConnectionState);
                Assert.Equal("vmx-13", Assert.Single(host.SupportedVirtualMachineVersions).Id);

                Assert.Equal(vm.Value, server.FindVM(lab.Location("web01")).Id);
                Assert.Equal(new[] { "web01" }, server.GetEsxObjectChildren(lab.Datacenter.Value, InventoryViewKind.Vm).Select(o => o.Name));
                Assert.Equal(new[] { "web01" }, server.GetEsxObjectChildren(lab.ComputeResource.Value, InventoryViewKind.Host).Select(o => o.Name));
                // The object URI is https, localhost, the lab port and then the VM's managed
                // object value as the only path segment.
                Assert.Equal(new Uri("https://localhost:" + lab.Port + "/" + vm.Value), server.GetEsxObjectUri(server.FindVM(lab.Location("web01"))));

                // GetInfo works on a server that has never connected, so it is a probe that needs
                // no credentials.
                EsxServerInfo info = VSphereLab.Factory().Create().GetInfo("localhost", lab.Port);
                Assert.Equal(EsxHostType.Esxi, info.HostType);
                Assert.Equal(new Version(7, 0, 3, 19193900), info.Version);
                // Port lab.Port + 1 is not the lab's port, and the probe is expected to fail there
                // as a VcenterException.
                Assert.Throws<VcenterException>(() => VSphereLab.Factory().Create().GetInfo("localhost", lab.Port + 1));
                var refused = VSphereLab.Factory().Create();
                Assert.Throws<VcenterException>(() => refused.Connect("localhost", lab.Port, "root", "wrong"));
            }
        }

        [Fact]
        public void CreatesUpdatesAndDeletesAVirtualMachineUnderAValidLicence()
        {
            using (var lab = new VSphereLab())
            {
                IEsxServerInternal server = lab.Connect();
                // No licence has been set yet, so the first connection fails the check as expired.
                Assert.Throws<VSphereLicenseExpiredException>(() => server.ValidateLicense());

                lab.Inventory.SetLicenses(new LicenseManagerLicenseInfo { editionKey = "esx.enterprisePlus.cpuPackage", properties = new KeyAnyValue[0] });
                // A new server is connected and refreshed after SetLicenses, so its check sees the
                // enterprise licence rather than what the first connection read.
                IEsxServerInternal licensed = VSphereLab.Factory().Create();
                licensed.Connect("localhost", lab.Port, "root", "password");
                licensed.Refresh();
                licensed.ValidateLicense();
                var parameters = new VirtualMachineParameters
                {
                    RamMegabytes = 4096,
                    ProcessorCount = 1,
                    CoresPerProcessor = 2,
                    EthernetAdapterCount = 1,
                    OperatingSystemFamily = OperatingSystemFamily.WindowsServer2016,
                    OperatingSystemArchitecture = ProcessorArchitecture.x64
                };
                // Two SCSI disks, on units 0 and 1, are mapped so that the spec gets a SCSI
                // controller.
                parameters.DisksToStorageControllerMapping[StorageBusType.Scsi] = new uint[] { 0, 1 };

                IEsxVirtualMachine machine = licensed.CreateVM(lab.Location("web01"), parameters, CancellationToken.None);

                // The config object read here is read again after UpdateVM below, so those checks
                // rely on the inventory changing this same object in place.
                var config = (VirtualMachineConfigInfo)lab.Inventory.Get(machine.Mor, "config");
                // WindowsServer2016 with x64 maps to the guest id windows9Server64Guest.
                Assert.Equal("windows9Server64Guest", config.guestId);
                // numCPU is ProcessorCount × CoresPerProcessor = 1 × 2 = 2.
                Assert.Equal(2, config.hardware.numCPU);
                // The SCSI mapping produced an LSI Logic SAS controller, and it is the first
                // device in the spec.
                Assert.IsType<VirtualLsiLogicSASController>(config.hardware.device[0]);
                // One ethernet adapter was requested, and it becomes an E1000 card backed by the
                // "VM Network" port group.
                Assert.Equal("VM Network", ((VirtualEthernetCardNetworkBackingInfo)config.hardware.device.OfType<VirtualE1000>().Single().backing).deviceName);
                Assert.Single(config.hardware.device.OfType<VirtualCdrom>());
                // The .vmx path is built as "[datastore] name/name.vmx".
                Assert.Equal("[ds1] web01/web01.vmx", config.files.vmPathName);

                // Only Name, RAM and adapter count are set here. An EthernetAdapterCount of 0
                // removes the existing card.
                licensed.UpdateVM(machine, new VirtualMachineParameters { Name = "web02", RamMegabytes = 8192, EthernetAdapterCount = 0 }, CancellationToken.None);
                Assert.Equal("web02", lab.Inventory.Get(machine.Mor, "name"));
                Assert.Equal(8192, config.hardware.memoryMB);
                Assert.Empty(config.hardware.device.OfType<VirtualEthernetCard>());

                EsxVirtualMachineLocation elsewhere = lab.Location("web03");
                // A datastore id the inventory does not hold makes validation fail with the
                // localized CouldNotFindDatastore message.
                elsewhere.DatastoreId = "datastore-404";
                Assert.Equal(VirtualizationLocalization.CouldNotFindDatastore, Assert.Throws<VcenterException>(() => licensed.ValidateEsxVirtualMachineLocation(elsewhere)).Message);

                licensed.DeleteVM(machine, CancellationToken.None);
                // After deletion the inventory no longer has the VM, so its name property reads as
                // null.
                Assert.Null(lab.Inventory.Get(machine.Mor, "name"));
                // Updating is stopped before Dispose on this second server, which the test created
                // itself.
                licensed.StopUpdating();
                licensed.Dispose();
            }
        }

        [Fact]
        public void CreatesAVirtualMachineOnAHostInACluster()
        {
            using (var lab = new VSphereLab())
            {
                // With cluster: true the new host is placed in a cluster, and that cluster is the
                // host's parent.
                ManagedObjectReference host = lab.Inventory.AddHost(lab.Datacenter, "esx02.lab.local", "10.0.0.6", cluster: true);
                var cluster = (ManagedObjectReference)lab.Inventory.Get(host, "parent");
                // ds2 has 100 GiB capacity with 50 GiB free and is attached only to the new host.
                ManagedObjectReference datastore = lab.Inventory.AddDatastore(lab.Datacenter, "ds2", 100 * VSphereLab.GiB, 50 * VSphereLab.GiB, host);
                IEsxServerInternal server = lab.Connect();
                // The location names the cluster and its resource pool as the target, not a single
                // host.
                var location = new EsxVirtualMachineLocation
                {
                    Name = "app01",
                    DatacenterId = lab.Datacenter.Value,
                    ComputeResourceId = cluster.Value,
                    ResourcePoolId = ((ManagedObjectReference)lab.Inventory.Get(cluster, "resourcePool")).Value,
                    DatastoreId = datastore.Value
                };

                IEsxVirtualMachine machine = server.CreateVM(location, new VirtualMachineParameters { RamMegabytes = 1024, ProcessorCount = 1, CoresPerProcessor = 1, EthernetAdapterCount = 1 }, CancellationToken.None);

                // The cluster holds only the one host, so the VM must run on it.
                Assert.Equal(host.Value, ((VirtualMachineSummary)lab.Inventory.Get(machine.Mor, "summary")).runtime.host.Value);
                var config = (VirtualMachineConfigInfo)lab.Inventory.Get(machine.Mor, "config");
                Assert.Equal("VM Network", ((VirtualEthernetCardNetworkBackingInfo)config.hardware.device.OfType<VirtualEthernetCard>().Single().backing).deviceName);
            }
        }

        /// <summary>
        /// Stopping the private static update-polling container after a connect must end within a
        /// bounded time.
        /// </summary>
        [Fact]
        public void StopsPollingForUpdatesAtProcessExitAfterARefresh()
        {
            using (var lab = new VSphereLab())
            {
                lab.Connect();
                // The field is private and static, so it is read by reflection with a null
                // instance.
                object container = typeof(EsxServer).GetField("_waitingForUpdatesContainer", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);

                // What the process exit hook runs: it waits for the worker's current round (its 10 s sleep included) only.
                Task stop = Task.Run(() => container.GetType().GetMethod("Stop").Invoke(container, null));

                // 30 s leaves room over the 10 s sleep of a polling round, so a Stop that waits
                // for one round can finish in time.
                Assert.True(stop.Wait(TimeSpan.FromSeconds(30)));
            }
        }

        /// <summary>
        /// Asks for creation from supplied .vmx data. When that path fails, the machine is built
        /// from the parameters instead and the failure is recorded.
        /// </summary>
        [Fact]
        public void CreatesFromTheSpecWhenTheConfigurationFilesCannotBeUploaded()
        {
            using (var lab = new VSphereLab())
            {
                IEsxServerInternal server = lab.Connect();
                EsxVirtualMachineLocation location = lab.Location("app01");
                location.CreationDetails.UseVirtualMachineConfigurationFiles = true;
                var parameters = new VirtualMachineParameters { RamMegabytes = 1024, ProcessorCount = 1, CoresPerProcessor = 1, OperatingSystemFamily = OperatingSystemFamily.Windows10 };
                parameters.ConfigurationFiles.Add(new EsxVirtualMachineConfigurationFile
                {
                    FileType = EsxConfigurationFileType.Vmx,
                    Data = System.Text.Encoding.UTF8.GetBytes("displayName = \"app\"\nscsi0:0.fileName = \"app.vmdk\"\n")
                });

                IEsxVirtualMachine machine = server.CreateVM(location, parameters, CancellationToken.None);

                // ConfigurationProvided stays true even though the files were not used, and
                // FailureReason holds the cause.
                Assert.True(machine.ConfigurationSetupStatus.ConfigurationProvided);
                Assert.IsType<VirtualMachineCreationFromFileFailedException>(machine.ConfigurationSetupStatus.FailureReason);
                // The guest id comes from the parameters: Windows10 maps to windows9Guest.
                Assert.Equal("windows9Guest", ((VirtualMachineConfigInfo)lab.Inventory.Get(machine.Mor, "config")).guestId);
                // No RegisterVM_Task call shows that the machine was not registered from a .vmx
                // file.
                Assert.DoesNotContain(lab.Inventory.Calls, c => c.StartsWith("RegisterVM_Task", StringComparison.Ordinal));
            }
        }

        /// <summary>
        /// Creating a VM whose name already exists in the target folder removes the old machine and
        /// puts the new one in that folder.
        /// </summary>
        [Fact]
        public void ReplacesAMachineOfTheSameNameInTheRequestedFolder()
        {
            using (var lab = new VSphereLab())
            {
                var vmFolder = (ManagedObjectReference)lab.Inventory.Get(lab.Datacenter, "vmFolder");
                ManagedObjectReference apps = lab.Inventory.Add("Folder", "group-v9", vmFolder, "Apps");
                ManagedObjectReference old = lab.Inventory.AddVirtualMachine(lab.Host, lab.Datastore, "web01");
                // The old VM is moved into the Apps folder so that the name clash happens in the
                // requested folder.
                lab.Inventory.Set(old, "parent", apps);
                IEsxServerInternal server = lab.Connect();
                EsxVirtualMachineLocation location = lab.Location("web01");
                location.FolderId = apps.Value;

                IEsxVirtualMachine machine = server.CreateVM(location, new VirtualMachineParameters { RamMegabytes = 1024, ProcessorCount = 1, CoresPerProcessor = 1 }, CancellationToken.None);

                // The old VM's name reading null shows it was deleted, not renamed or kept.
                Assert.Null(lab.Inventory.Get(old, "name"));
                Assert.Equal(apps.Value, ((ManagedObjectReference)lab.Inventory.Get(machine.Mor, "parent")).Value);
            }
        }

        [Fact]
        public void AnExpiredTrialLicenceFailsTheCheck()
        {
            using (var lab = new VSphereLab())
            {
                // An "eval" edition with an expiry diagnostic property is enough to count as an
                // expired trial.
                lab.Inventory.SetLicenses(new LicenseManagerLicenseInfo
                {
                    editionKey = "eval",
                    properties = new[] { new KeyAnyValue { key = "diagnostic", value = "Evaluation period has expired" } }
                });

                IEsxServerInternal server = lab.Connect();

                string message = Assert.Throws<VSphereLicenseExpiredException>(() => server.ValidateLicense()).Message;
                // The message names the server, here localhost.
                Assert.Contains("localhost", message);
            }
        }

        [Fact]
        public void SearchesDatastoreFilesWithAndWithoutDetails()
        {
            using (var lab = new VSphereLab())
            {
                // Sizes are 4096, 1 MiB and 10 bytes, so the detailed query can be checked by
                // size.
                lab.Inventory.Files["[ds1] web01/web01.vmdk"] = 4096;
                lab.Inventory.Files["[ds1] web01/web01-flat.vmdk"] = 1 << 20;
                lab.Inventory.Files["[ds1] web01/web01.vmx"] = 10;
                IEsxServerInternal server = lab.Connect();

                // The plain query filters on *.vmdk, while the detailed query passes a null
                // pattern and so returns all three files.
                var plain = server.QueryDataStoreFiles(lab.Datacenter.Value, lab.ComputeResource.Value, lab.Datastore.Value, "[ds1] web01", new[] { "*.vmdk" }).ToList();
                var detailed = server.QueryDataStoreFilesWithDetails(lab.Datacenter.Value, lab.ComputeResource.Value, lab.Datastore.Value, "[ds1] web01/", null).ToList();

                // Ordinal order puts web01-flat.vmdk first, because '-' (0x2D) sorts before '.'
                // (0x2E).
                Assert.Equal(new[] { "[ds1] web01/web01-flat.vmdk", "[ds1] web01/web01.vmdk" }, plain.Select(f => f.FullPath).OrderBy(p => p, StringComparer.Ordinal));
                // The plain query returns no sizes, so every Size is 0.
                Assert.All(plain, f => Assert.Equal(0UL, f.Size));
                Assert.Equal(3, detailed.Count);
                Assert.Equal(1UL << 20, detailed.Single(f => f.FileName == "web01-flat.vmdk").Size);
                // An unknown datastore id throws InvalidOperationException here, not
                // VcenterException.
                Assert.Throws<InvalidOperationException>(() => server.QueryDataStoreFiles(lab.Datacenter.Value, lab.ComputeResource.Value, "datastore-404", "[ds1]", null));
            }
        }

        /// <summary>
        /// Of the disks on the machine the test process runs on, only the independent copy is
        /// detached, the snapshot is removed and the disk file is kept.
        /// </summary>
        [Fact]
        public void DetachesTheIndependentCopiesOfDisksFromTheMachineItRunsOn()
        {
            using (var lab = new VSphereLab())
            {
                foreach (string file in new[] { "core/core.vmdk", "prot/prot.vmdk", "prot/prot-000001.vmdk" })
                {
                    lab.Inventory.Files["[ds1] " + file] = 1024;
                }

                // Disk 2001 is made independent_nonpersistent, and it is the one expected to be
                // detached.
                VirtualDisk attached = VSphereLab.Disk(2001, 1000, 1, "[ds1] prot/prot.vmdk");
                ((VirtualDiskFlatVer2BackingInfo)attached.backing).diskMode = "independent_nonpersistent";
                // Disk 2002 copies 2001's uuid but keeps the default disk mode. The assertions
                // show that it stays attached.
                VirtualDisk sameUuid = VSphereLab.Disk(2002, 1000, 2, "[ds1] prot/prot-000001.vmdk");
                ((VirtualDiskFlatVer2BackingInfo)sameUuid.backing).uuid = ((VirtualDiskFlatVer2BackingInfo)attached.backing).uuid;
                ManagedObjectReference core = lab.Inventory.AddVirtualMachine(lab.Host, lab.Datastore, "core",
                    new VirtualLsiLogicController { key = 1000 }, VSphereLab.Disk(2000, 1000, 0, "[ds1] core/core.vmdk"), attached, sameUuid);
                // The guest IP is set to this machine's local IP, which makes "core" the current
                // virtual machine.
                lab.Inventory.Set(core, "guest", new GuestInfo { ipAddress = Implementation.Utilities.NetworkHelper.GetLocalIPStatic() });
                IEsxServerInternal server = lab.Connect();
                // A snapshot taken before detaching lets the test check that the detach removes
                // it.
                server.FindVM(lab.Location("core")).CreateSnapshot("before-attach", CancellationToken.None);

                server.DetachRemainingVirtualDisksFromCurrentVirtualMachine(CancellationToken.None);

                var config = (VirtualMachineConfigInfo)lab.Inventory.Get(core, "config");
                // Only key 2001 is gone, so 2000 and 2002 remain in order.
                Assert.Equal(new[] { 2000, 2002 }, config.hardware.device.OfType<VirtualDisk>().Select(d => d.key));
                Assert.Null(lab.Inventory.Get(core, "snapshot"));
                Assert.True(lab.Inventory.Files.ContainsKey("[ds1] prot/prot.vmdk"));
            }
        }

        /// <summary>
        /// GetFileUri escapes each path segment of a datastore file but keeps the slashes between
        /// segments.
        /// </summary>
        [Fact]
        public void AddressesANestedDatastoreFileSegmentBySegment()
        {
            using (var lab = new VSphereLab())
            {
                IEsxConnection connection = lab.Connect().Connection;
                // The method is private, so it is called by reflection with datacenter, datastore
                // and relative path.
                var uri = (Uri)connection.GetType().GetMethod("GetFileUri", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .Invoke(connection, new object[] { "DC1", "ds1", "web01/web 01.vmx" });
                // The space in "web 01.vmx" becomes %20, while "web01/" stays a path separator
                // under /folder.
                Assert.Equal("/folder/web01/web%2001.vmx", uri.AbsolutePath);
            }
        }

        [Fact]
        public void LogsInAgainWhenTheSessionHasExpired()
        {
            using (var lab = new VSphereLab())
            {
                IEsxServerInternal server = lab.Connect();
                int refreshed = 0;
                // The counter records how many times the connection logs in again.
                server.Connection.ConnectionRefreshed += (sender, args) => refreshed++;

                // Every session is expired, so the next property read hits an invalid session.
                lab.Inventory.ExpireSessions();

                // The read still succeeds, which means the call logged in again and retried.
                Assert.Equal("esx01.lab.local", server.GetDynamicProperty(lab.Host, "name"));
                // Exactly one re-login happened for one expired session.
                Assert.Equal(1, refreshed);
            }
        }

        /// <summary>
        /// With isVcenter the lab acts as a vCenter, and the registered PbmLab answers storage
        /// policy queries for it.
        /// </summary>
        [Fact]
        public void ReadsStoragePoliciesOfAVcenterAndOfAMachinesDisks()
        {
            using (var lab = new VSphereLab(isVcenter: true))
            using (var policies = new PbmLab(lab))
            {
                lab.Inventory.Files["[ds1] db01/db01.vmdk"] = 1024;
                ManagedObjectReference vm = lab.Inventory.AddVirtualMachine(lab.Host, lab.Datastore, "db01",
                    new VirtualLsiLogicController { key = 1000 }, VSphereLab.Disk(2000, 1000, 0, "[ds1] db01/db01.vmdk"));
                policies.Inventory.Profiles.Add(new PbmProfile { profileId = new PbmProfileId { uniqueId = "gold" }, name = "Gold" });
                policies.Inventory.CompatibleDatastores["gold"] = new[] { lab.Datastore.Value };
                // An association is keyed "vmId:diskKey", which ties disk 2000 of db01 to the gold
                // profile.
                policies.Inventory.Associations[vm.Value + ":2000"] = "gold";
                IEsxServerInternal server = lab.Connect();

                Assert.True(server.IsPbmConnected);
                Assert.Equal(lab.Host.Value, server.FindHostSystem("10.0.0.5").Id);
                // The host is found by its IP and also by its name written in a different case, so
                // the name match ignores case.
                Assert.Equal(lab.Host.Value, server.FindHostSystem("ESX01.lab.local").Id);
                PbmStorageProfile profile = Assert.Single(server.StorageProfiles);
                Assert.Equal("Gold", profile.Name);
                // CompatibleDatastores comes from the lab's per-profile datastore list.
                Assert.Equal(new[] { lab.Datastore.Value }, profile.CompatibleDatastores);

                IEsxVirtualMachine machine = server.FindVM(lab.Location("db01"));
                var disks = machine.Configuration.NativeConfig.hardware.device.OfType<VirtualDisk>().ToList();
                // The disks are read from the machine's own config, so their keys match the
                // "vmId:2000" association.
                PbmObjectStorageProfile diskProfile = Assert.Single(machine.GetPbmProfiles(disks));
                Assert.Equal(vm.Value + ":2000", diskProfile.ObjectId);
                Assert.Equal("gold", diskProfile.ProfileId);
            }
        }

        /// <summary>The storage policy service of the lab's vCenter.</summary>
        private sealed class PbmLab : IDisposable
        {
            /// <summary>
            /// The key "localhost:port" under which the inventory is registered and unregistered.
            /// </summary>
            private readonly string _authority;

            /// <summary>
            /// The Inventory initializer runs before this body, so a non-null inventory is
            /// registered.
            /// </summary>
            public PbmLab(VSphereLab lab)
            {
                _authority = "localhost:" + lab.Port;
                PbmInventory.Register(_authority, Inventory);
            }

            public PbmInventory Inventory { get; } = new PbmInventory();

            /// <summary>
            /// Unregisters the authority so the inventory does not stay registered after the test.
            /// </summary>
            public void Dispose()
            {
                PbmInventory.Unregister(_authority);
            }
        }
    }
}
