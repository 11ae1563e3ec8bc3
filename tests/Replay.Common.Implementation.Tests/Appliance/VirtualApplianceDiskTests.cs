/*
 * Checks how the Hyper-V appliance disk provider groups the disks of a virtual machine by storage
 * location. The VM manager and the disk-info factory are mocked, and real files of known sizes are
 * used so the reported sizes can be checked. The provider matches each disk file to a registered
 * location and to a host disk by its id. Disks in no registered location end up in the orphaned
 * list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Moq;
using Replay.Common.Contracts.Appliance.Virtual.StorageLocations;
using Replay.Common.Contracts.Appliance.Virtual.StorageMetadata;
using Replay.Common.Contracts.Storage;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Implementation.Appliance.Virtual;
using Replay.Common.Implementation.Virtualization.HyperV.HyperVAgent;
using Replay.Common.Implementation.Virtualization.Vhd;
using Xunit;

namespace Replay.Common.Implementation.Tests.Appliance
{
    public class VirtualApplianceDiskTests
    {
        [Fact]
        public void SummarizesTheDisksByStorageLocation()
        {
            // A fresh temp root per run holds one registered location and one unregistered folder;
            // the finally deletes it.
            string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            string location = Path.Combine(root, "loc"), other = Path.Combine(root, "other");
            Directory.CreateDirectory(location);
            Directory.CreateDirectory(other);
            try
            {
                // The disk and its snapshot sit in the registered folder and the orphan in the
                // other one. The byte counts 1000, 200 and 300 let each file's size be told apart
                // in the summary.
                string disk = Path.Combine(location, "disk.vhdx"), snapshot = Path.Combine(location, "disk_0001.avhdx"), orphan = Path.Combine(other, "orphan.vhdx");
                File.WriteAllBytes(disk, new byte[1000]);
                File.WriteAllBytes(snapshot, new byte[200]);
                File.WriteAllBytes(orphan, new byte[300]);
                var session = Guid.NewGuid();
                var manager = new Mock<IHyperVVirtualMachinesManager>();
                // The third attached disk's file is never created, so it names a disk missing on
                // disk.
                var attached = new VirtualDiskWithSnapshotsCollection
                {
                    new VirtualDiskWithSnapshots { FullName = disk, Snapshots = { snapshot } },
                    new VirtualDiskWithSnapshots { FullName = orphan },
                    new VirtualDiskWithSnapshots { FullName = Path.Combine(other, "deleted.vhdx") }
                };
                manager.Setup(m => m.GetVirtualDisksWithSnapshots(session)).Returns(attached);
                // GetVirtualDisks reports only the snapshot path, and that snapshot comes back
                // with IsActive set.
                manager.Setup(m => m.GetVirtualDisks(session)).Returns(new VirtualDiskCollection { snapshot });
                var info = new Mock<IVirtualDisk>();
                info.SetupGet(d => d.Id).Returns(new Guid("3f938edc-a93c-4460-b1d4-6affafb99ca9"));
                // Capacity works out as sectors times sector size: 2048 × 512 = 1048576 bytes.
                info.SetupGet(d => d.TotalSectorCapacity).Returns(2048UL);
                info.SetupGet(d => d.SectorSize).Returns(512UL);
                var vhd = new Mock<IVhdVirtualDiskFactory>();
                // Every path opens to the same disk info, so each disk carries the same id and
                // capacity.
                vhd.Setup(f => f.OpenGetInfo(It.IsAny<string>())).Returns(info.Object);
                Guid registered = Guid.NewGuid(), invalid = Guid.NewGuid();
                // The second location has only an id, so IsValid stays false and no folder is set.
                var request = new VirtualApplianceDisksInStorageLocationsRequest
                {
                    VirtualMachineSessionId = session,
                    StorageLocations = { new HyperVApplianceStorageLocation { Id = registered, IsValid = true, FolderPath = location }, new HyperVApplianceStorageLocation { Id = invalid } },
                    MsftDisks = { new MsftDiskSummary { UniqueId = "600224803F938EDC6AFFAFB99CA9", DiskNumber = 3 } }
                };

                var summary = new HyperVVirtualApplianceDiskProvider(vhd.Object, manager.Object).GetVirtualApplianceDisksSummary(request);

                // The disk matches host disk 3 by the last 12 characters of its id.
                var found = summary.DisksByStorageLocations[registered].Single();
                // Size is the file length of 1000, Capacity is the 1048576 bytes worked out above,
                // and DiskNumber 3 comes from the matched host disk.
                Assert.Equal(new object[] { 1000UL, 1048576UL, 3u, true }, new object[] { found.Size, found.Capacity, found.DiskNumber, found.IsValid });
                var snapshotDescriptor = found.Snapshots.Single();
                Assert.Equal(new object[] { "disk_0001.avhdx", 200UL, true }, new object[] { snapshotDescriptor.Name, snapshotDescriptor.SizeInBytes, snapshotDescriptor.IsActive });
                // The location that isn't valid still gets a key in the dictionary, holding an
                // empty list.
                Assert.Empty(summary.DisksByStorageLocations[invalid]);
                // Only the 300-byte disk in the unregistered folder is orphaned; the attached disk
                // with no file is not in the list.
                var orphaned = summary.OrphanedAttachedDisks.Single();
                Assert.Equal(new object[] { 300UL, false, "The disk is not in a registered storage location." }, new object[] { orphaned.Size, orphaned.IsValid, orphaned.StatusDescription });
                // The trimmed id is the last 12 characters, here the final dash-separated group.
                Assert.Equal("6affafb99ca9", HyperVVirtualApplianceDiskProvider.TrimToCommonDiskIdentifier("3f938edc-a93c-4460-b1d4-6affafb99ca9"));
                // An id shorter than 12 characters comes back unchanged.
                Assert.Equal("ca9", HyperVVirtualApplianceDiskProvider.TrimToCommonDiskIdentifier("ca9"));
            }
            finally
            {
                Directory.Delete(root, true);
            }
        }
    }
}
