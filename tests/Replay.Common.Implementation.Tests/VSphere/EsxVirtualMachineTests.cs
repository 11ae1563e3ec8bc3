/*
 * Tests one virtual machine wrapper against VSphereLab: power and snapshots, adding and moving
 * disks, change tracking and the product's own stored values. Each test adds a VM to
 * lab.Inventory, finds it through lab.Connect().FindVM, calls the wrapper, and checks the result
 * through the wrapper and by reading lab.Inventory directly.
 */
using System;
using System.Linq;
using System.Threading;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Implementation.Virtualization;
using Replay.Common.Implementation.Virtualization.VSphereApi;
using VimApi;
using Xunit;

namespace Replay.Common.Implementation.Tests.VSphere
{
    public class EsxVirtualMachineTests
    {
        /// <summary>
        /// A shorthand for the token passed to every call here.
        /// </summary>
        private static readonly CancellationToken None = CancellationToken.None;

        [Fact]
        public void PowersSnapshotsAndRevertsToTheCurrentSnapshot()
        {
            using (var lab = new VSphereLab())
            {
                ManagedObjectReference mor = lab.Inventory.AddVirtualMachine(lab.Host, lab.Datastore, "web01");
                IEsxVirtualMachine vm = lab.Connect().FindVM(lab.Location("web01"));

                vm.PowerOn(None);
                Assert.Equal(Contracts.Virtualization.VirtualMachinePowerState.PoweredOn, vm.GetPowerState());
                Assert.True(vm.GetSummary().IsPoweredOn);

                // Two snapshots are taken one after another, so "second" becomes the current
                // snapshot.
                vm.CreateSnapshot("first", None);
                vm.CreateSnapshot("second", None);
                Assert.Equal(new[] { "first", "second" }, vm.GetSnapshotNames());

                // Reverting targets the current snapshot. The last recorded call must be
                // RevertToSnapshot_Task on that snapshot's id.
                vm.RevertCurrentSnapshot(None);
                var info = (VirtualMachineSnapshotInfo)lab.Inventory.Get(mor, "snapshot");
                Assert.Equal(vm.GetSnapshots().Single(s => s.Name == "second").Id, info.currentSnapshot.Value);
                Assert.Equal("RevertToSnapshot_Task " + info.currentSnapshot.Value, lab.Inventory.Calls.Last());

                vm.RemoveSnapshot("second", None);
                Assert.Equal(new[] { "first" }, vm.GetSnapshotNames());
                // After RemoveAllSnapshots the snapshot property reads as null.
                vm.RemoveAllSnapshots(None);
                Assert.Null(lab.Inventory.Get(mor, "snapshot"));

                // The next CreateSnapshot_Task fails with a fault whose message argument reports
                // the maximum snapshot count. The wrapper must turn that into
                // VcenterMaxSnapshotCountException.
                lab.Inventory.FailNextTask["CreateSnapshot_Task"] = new MethodFault
                {
                    faultMessage = new[] { new LocalizableMessage { arg = new[] { new KeyAnyValue { value = "msg.snapshot.error-MAXSNAPSHOTS" } } } }
                };
                Assert.Throws<VcenterMaxSnapshotCountException>(() => vm.CreateSnapshot("third", None));
            }
        }

        [Fact]
        public void AddsAttachesDetachesAndDeletesDisks()
        {
            using (var lab = new VSphereLab())
            {
                // The VM starts with an LSI Logic controller, key 1000, and no disks, so the new
                // disks go on that controller.
                ManagedObjectReference mor = lab.Inventory.AddVirtualMachine(lab.Host, lab.Datastore, "web01", new VirtualLsiLogicController { key = 1000 });
                IEsxVirtualMachine vm = lab.Connect().FindVM(lab.Location("web01"));

                vm.AddDisk("disk1", 10 * VSphereLab.GiB, lab.Datastore.Value, false, None);
                // disk2's file is placed on the datastore before AddDisk is called for it.
                lab.Inventory.Files["[ds1] web01/disk2.vmdk"] = 1024;
                vm.AddDisk("disk2", VSphereLab.GiB, lab.Datastore.Value, false, None);

                EsxVirtualMachineDisk[] disks = vm.GetDiskNamesAndPaths().Files.ToArray();
                Assert.Equal(new[] { "disk1", "disk2" }, disks.Select(d => d.DiskName));
                // disk1 was requested as 10 GiB, and the reported size in bytes is 10 × GiB.
                Assert.Equal(10UL * (ulong)VSphereLab.GiB, disks[0].SizeBytes);
                VirtualDisk second = vm.Configuration.FindDiskByName("disk2");
                // disk2 lands on controller 1000 at unit 1, after disk1 at unit 0.
                Assert.Equal(new[] { 1000, 1 }, new[] { second.controllerKey, second.unitNumber });

                // Detaching removes only the device from the config. The .vmdk file stays.
                vm.DetachDisks(None, second);
                Assert.Single(vm.Configuration.NativeConfig.hardware.device.OfType<VirtualDisk>());
                Assert.True(lab.Inventory.Files.ContainsKey("[ds1] web01/disk2.vmdk"));
                // Reattaching puts disk2 back on unit 1.
                vm.AttachDisks(None, second);
                Assert.Equal(1, vm.Configuration.FindDiskByName("disk2").unitNumber);

                // DeleteDisk, unlike DetachDisks, also removes the disk's file.
                vm.DeleteDisk("disk1", None);
                Assert.False(lab.Inventory.Files.ContainsKey("[ds1] web01/disk1.vmdk"));
                // A 60 GiB disk is expected to exceed the free space on ds1.
                Assert.Throws<VcenterNotEnoughSpaceException>(() => vm.AddDisk("disk3", 60 * VSphereLab.GiB, lab.Datastore.Value, true, None));
                // An unknown datastore id fails with VcenterException.
                Assert.Throws<VcenterException>(() => vm.AddDisk("disk3", VSphereLab.GiB, "datastore-404", false, None));
            }
        }

        [Fact]
        public void TracksChangesAndKeepsTheProductsExtraConfiguration()
        {
            using (var lab = new VSphereLab())
            {
                lab.Inventory.Files["[ds1] web01/web01.vmdk"] = 1024;
                // A -ctk file beside the .vmdk lets the test check that only change-tracking files
                // are deleted.
                lab.Inventory.Files["[ds1] web01/web01-ctk.vmdk"] = 64;
                ManagedObjectReference mor = lab.Inventory.AddVirtualMachine(lab.Host, lab.Datastore, "web01",
                    new VirtualLsiLogicController { key = 1000 }, VSphereLab.Disk(2000, 1000, 0, "[ds1] web01/web01.vmdk"));
                IEsxVirtualMachine vm = lab.Connect().FindVM(lab.Location("web01"));
                Guid core = Guid.NewGuid(), agent = Guid.NewGuid();

                vm.EnableChangeBlockTracking(None);
                vm.CreateSnapshot("backup", None);
                // Changed areas are keyed "vmId:diskKey". The disk is 4096 long with one 1024-byte
                // extent at offset 512.
                lab.Inventory.ChangedAreas[mor.Value + ":2000"] = new DiskChangeInfo { length = 4096, changedArea = new[] { new DiskChangeExtent { start = 512, length = 1024 } } };
                VirtualDisk disk = vm.Configuration.NativeConfig.hardware.device.OfType<VirtualDisk>().Single();
                // The query runs against the "backup" snapshot for disk 2000, from offset 0 with
                // change id "*".
                DiskChangeInfo changes = vm.QueryChangedDiskAreas(vm.GetSnapshots()[0], disk, 0, "*");
                vm.DeleteChangeTrackingFiles(None);
                vm.SetCoreIdAndAgentId(core, agent, None);
                vm.SetEpoch(7, None);
                vm.SetIsLocked(true, None);
                // A restored change id is stored per disk name, so "disk1", which was never set,
                // reads as null below.
                vm.SetRestoredChangeId("disk0", "52 a1/5", None);

                Assert.True(((VirtualMachineConfigInfo)lab.Inventory.Get(mor, "config")).changeTrackingEnabled);
                Assert.Equal(1024, changes.changedArea.Single().length);
                Assert.False(lab.Inventory.Files.ContainsKey("[ds1] web01/web01-ctk.vmdk"));
                Assert.True(lab.Inventory.Files.ContainsKey("[ds1] web01/web01.vmdk"));
                Assert.Equal(core, vm.GetCoreId());
                Assert.Equal(agent, vm.GetCachedAgentId());
                // After SetCoreIdAndAgentId the machine reports its uuid as protected.
                Assert.True(vm.IsUuidProtected());
                Assert.Equal(7U, vm.GetEpoch());
                Assert.True(vm.IsLocked());
                Assert.Equal("52 a1/5", vm.GetRestoredChangeId("disk0"));
                Assert.Null(vm.GetRestoredChangeId("disk1"));
            }
        }
    }
}
