/*
 * Drives the ESXi export target through a full cycle: a VM is created through
 * VirtualMachineFactory with one disk, written and read back, snapshotted, and reverted. The
 * connection comes from a local vSphere lab, and disk access goes through the proxy lab's disk
 * APIs. The class sits in a named xUnit collection, so it does not run in parallel with other
 * tests of that collection.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Moq;
using Replay.Common.Containers.Implementation.Buffers;
using Replay.Common.Contracts.Export;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Virtualization.VSphereApi;
using Replay.Common.Contracts.Win32Api;
using Replay.Common.Implementation.Tests.Vddk;
using Replay.Common.Implementation.Virtualization;
using Replay.Common.Implementation.Virtualization.ESXi;
using Replay.Common.Implementation.Virtualization.Vmdk;
using Xunit;

namespace Replay.Common.Implementation.Tests.VSphere
{
    /// <summary>
    /// The ESXi export target over the vSphere stand-in and the disk library stand-in, which keep the
    /// datastores' files in one folder.
    /// </summary>
    [Collection("VMwareProxy.Service.exe")]
    public sealed class ESXiVirtualMachineTests : IDisposable
    {
        /// <summary>
        /// Made per test instance and disposed in Dispose; its VddkApis feed the disk factory in
        /// CreateWithOneDisk.
        /// </summary>
        private readonly VddkProxyLab _proxy = new VddkProxyLab();

        public void Dispose()
        {
            _proxy.Dispose();
        }

        [Fact]
        public void ExportsIntoANewVirtualMachineOnTheHost()
        {
            using (var lab = new VSphereLab())
            using (ESXiVirtualMachine vm = CreateWithOneDisk(lab))
            {
                // The helper asks for 1022 MB, so the 1024 seen here shows the requested memory
                // was adjusted upward.
                Assert.Equal(1024u, vm.Parameters.RamMegabytes);
                string diskName = vm.DiskNames.Single();
                var data = new byte[512];
                // One marked byte makes the read-back comparison meaningful; the rest stays zero.
                data[7] = 0x5A;
                using (IVirtualMachineDisksHandle handle = vm.OpenDisks())
                {
                    handle.GetDisk(diskName).Write(VirtualDiskTarget.Data, 3, 1, 512, new AdHocBuffer<byte>(data));
                    // While a writable handle is open, a second OpenDisks is refused.
                    Assert.Throws<InvalidOperationException>(() => vm.OpenDisks());
                }

                var read = new AdHocBuffer<byte>(new byte[512]);
                using (IVirtualMachineDisksHandle handle = vm.OpenDisksInReadOnly())
                {
                    handle.GetDisk(diskName).Read(VirtualDiskTarget.Data, 3, 1, 512, read);
                }

                // The read-only handle, opened after the writable one closed, sees the byte
                // written through it.
                Assert.Equal(data, read.Block);
                // A disk name already in use is rejected.
                Assert.Throws<ArgumentException>(() => vm.AddNewDisk(diskName, 2048, 512, null, null));
            }
        }

        [Fact]
        public void TakesASnapshotWritesToItAndClearsIt()
        {
            using (var lab = new VSphereLab())
            using (ESXiVirtualMachine vm = CreateWithOneDisk(lab))
            {
                string diskName = vm.DiskNames.Single();
                // TakeSnapshot adds a delta file named after the base disk with a -000001 suffix
                // on the same datastore.
                vm.TakeSnapshot();

                Assert.True(vm.HasSnapshotDisk);
                Assert.True(lab.Inventory.Files.ContainsKey("[ds1] web01/disk0-000001.vmdk"));
                var read = new AdHocBuffer<byte>(new byte[512]);
                using (IVirtualMachineDisksHandle handle = vm.OpenDisks())
                {
                    // The snapshot layer (the delta disk) is a new image of its own.
                    var disk = (VmdkVirtualDisk)handle.GetDisk(diskName);
                    Assert.Equal("[ds1] web01/disk0-000001.vmdk", disk.SnapshotFileName);
                    Assert.NotEqual(Guid.Empty, disk.ImageUuid);
                    disk.Write(VirtualDiskTarget.Snapshot, 3, 1, 512, new AdHocBuffer<byte>(Enumerable.Repeat((byte)0x5A, 512).ToArray()));
                    disk.Read(VirtualDiskTarget.Base, 3, 1, 512, read);
                    // Base still reads zeros after the snapshot write, so the write landed only in
                    // the delta layer.
                    Assert.Equal(new byte[512], read.Block);
                    disk.Read(VirtualDiskTarget.Snapshot, 3, 1, 512, read);
                }

                // The last byte read from the snapshot layer carries the written pattern.
                Assert.Equal(0x5A, read.Block[511]);
                // Clearing reverts the machine to the snapshot and removes it: what was written since is gone.
                vm.ClearSnapshot(CancellationToken.None);

                Assert.False(vm.HasSnapshotDisk);
                Assert.False(lab.Inventory.Files.ContainsKey("[ds1] web01/disk0-000001.vmdk"));
                using (IVirtualMachineDisksHandle handle = vm.OpenDisksInReadOnly())
                {
                    handle.GetDisk(diskName).Read(VirtualDiskTarget.Data, 3, 1, 512, read);
                }

                // The data target now reads zeros again.
                Assert.Equal(new byte[512], read.Block);
            }
        }

        /// <summary>A new VM "web01" on the lab's host through the factory, with one disk, disk0.</summary>
        private ESXiVirtualMachine CreateWithOneDisk(VSphereLab lab)
        {
            // The cache mock returns this connection only for the exact host, port, user and
            // password the location carries; Moq gives null for any other arguments.
            var server = lab.Connect();
            var cache = new Mock<IEsxServerCacheService>();
            cache.Setup(c => c.GetEsxServer("localhost", lab.Port, "root", "password")).Returns(server);
            // Only the disk factory, the server cache and the disk APIs are supplied; the other
            // dependencies are null here.
            var factory = new VirtualMachineFactory(new VmdkVirtualDiskFactory(Mock.Of<IWin32>()), cache.Object, null, null, null, null, null, null, null, null, _proxy.VddkApis(lab.Inventory.Files.Folder));
            var location = (VmwareEsxVirtualMachineLocation)new VirtualMachineLocationFactory().FromEsxLocation("localhost", lab.Port, "root", "password",
                lab.Datastore.Value, lab.Pool.Value, lab.ComputeResource.Value, lab.Datacenter.Value, "web01");
            // Each run gets a fresh proxy process id for an export job.
            location.ProxyProcessDescription = new VMProxyProcessDescription { Id = Guid.NewGuid(), ProcessJobType = "Export" };
            var parameters = new VirtualMachineParameters { RamMegabytes = 1022, ProcessorCount = 1, CoresPerProcessor = 1, OperatingSystemFamily = OperatingSystemFamily.WindowsServer2016 };
            // Disk 0 is placed on a SCSI controller.
            parameters.DisksToStorageControllerMapping[Contracts.Metadata.Storage.StorageBusType.Scsi] = new uint[] { 0 };

            var vm = (ESXiVirtualMachine)factory.Create(location, parameters, Mock.Of<ICommonMetadata>(), null, CancellationToken.None);
            // The mock disk 0 reports 1 << 20 bytes both as capacity and as bytes to export;
            // AddNewDisk below passes 2048 and 512, whose product is the same 1,048,576.
            var disk = Mock.Of<IVirtualDiskExportInfo>(d => d.DiskNumber == 0 && d.CapacityInBytes == 1UL << 20 && d.BytesToExport == 1UL << 20);
            vm.VerifyVirtualDisksExportInfo(new[] { disk });
            // The export info is verified before the disk is added.
            vm.AddNewDisk("disk0", 2048, 512, null, null);
            return vm;
        }
    }
}
