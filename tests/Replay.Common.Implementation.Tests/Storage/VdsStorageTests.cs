/*
 * Checks the storage service that works through the disk management service (VDS) against a fake
 * machine. That machine is built by `VdsMachine`, published through the static
 * `ServiceLoader.Inventory` hook and read by each new `VdsService`. The tests cover which service
 * the factory picks by OS version, how disks, volumes, disk areas and metadata sectors are
 * enumerated, and disk initialization, foreign import and uninitialization. They also cover the
 * delete/create/flag changes derived from comparing two metadata snapshots, partition placement
 * within an unused area, and the pretty-printed dump. The constructor and `Dispose` set and reset
 * static hooks, so each test starts from a fresh device list and inventory.
 */
using System;
using System.Linq;
using Microsoft.Storage.Vds;
using Microsoft.Storage.Vds.Advanced;
using Moq;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Storage;
using Replay.Common.Contracts.TevoLib;
using Replay.Common.Contracts.Win32Api;
using Replay.Common.Contracts.WmiApi;
using Replay.Common.Implementation.Storage;
using Replay.Common.Implementation.Storage.VdsWrapper;
using Replay.Common.Implementation.Storage.VdsWrapper.DiskArea;
using Replay.Common.Implementation.Storage.VdsWrapper.DiskChange;
using Replay.Common.Ioc;
using Replay.Common.NativeWrapper.Metadata;
using Xunit;
using PartitionStyle = Microsoft.Storage.Vds.PartitionStyle;
using PartitionType = Replay.Common.Contracts.Win32Api.NativeTypes.PartitionType;
using VdsVolume = Microsoft.Storage.Vds.Volume;

namespace Replay.Common.Implementation.Tests.Storage
{
    /// <summary>
    /// xUnit runs the tests of one collection one after another; this class shares the collection
    /// with the WinApi tests because both change the static `DeviceConfiguration` and
    /// `ServiceLoader` hooks.
    /// </summary>
    [Collection("Storage host")]
    public class VdsStorageTests : IDisposable
    {
        private const ulong MiB = DiskImage.MiB;
        /// <summary>
        /// Partition type GUIDs given to the GPT disk's partitions by `TwoDiskMachine`; only the
        /// basic data one gets a volume and a drive letter.
        /// </summary>
        private static readonly Guid Esp = new Guid("c12a7328-f81f-11d2-ba4b-00a0c93ec93b");
        private static readonly Guid Msr = new Guid("e3c9e316-0b5c-4db8-817d-f92df00215ae");
        private static readonly Guid BasicData = new Guid("ebd0a0a2-b9e5-4433-87c0-68b6b72699c7");

        /// <summary>
        /// A prepared Win32 mock; individual tests add setups to it for the OS version and the
        /// mount point lookup.
        /// </summary>
        private readonly Mock<IWin32> _win32 = VdsMachine.Win32();
        /// <summary>
        /// Filled by `VdsMachine.Create` with the machine's default pack, which receives disks and
        /// volumes and is later compared against.
        /// </summary>
        private Pack _pack;

        public VdsStorageTests()
        {
            // A static delegate, so it must be cleared again in `Dispose`.
            DeviceConfiguration.DosDeviceNames = () => new[] { "HarddiskVolume1", "PhysicalDrive0" };
        }

        public void Dispose()
        {
            DeviceConfiguration.DosDeviceNames = null;
            // A new empty inventory replaces the fake machine, so that no other test in the
            // collection sees its disks.
            ServiceLoader.Inventory = new Service();
        }

        [Fact]
        public void FactoryPicksWinApiUnlessAskedForVdsOnXpOrLater()
        {
            // The container only has to resolve the two dependencies that a VDS-based service
            // needs.
            var container = new Mock<IContainer>();
            container.Setup(c => c.Resolve<IVdsService>()).Returns(Mock.Of<IVdsService>());
            container.Setup(c => c.Resolve<IWmiWrapperFactory>()).Returns(Mock.Of<IWmiWrapperFactory>());
            var factory = new StorageServiceFactory(container.Object, _win32.Object, Mock.Of<ITevoLibWrapper>(), new AdvancedDiskFactory());

            // On a recent OS the parameterless `Create` still yields the Win32 API service; only
            // `Create(false)` or `ForceCreateVds` yields the VDS one.
            _win32.Setup(w => w.GetVersionEx()).Returns(new OSVersionInfo { OsFamily = OperatingSystemFamily.Windows10 });
            Assert.IsType<StorageServiceWinApi>(factory.Create());
            Assert.IsType<StorageServiceVds>(factory.Create(false));
            Assert.IsType<StorageServiceVds>(factory.ForceCreateVds());

            // On an OS older than XP, `Create(false)` falls back to the Win32 API service as well.
            _win32.Setup(w => w.GetVersionEx()).Returns(new OSVersionInfo { OsFamily = OperatingSystemFamily.Windows2000 });
            Assert.IsType<StorageServiceWinApi>(factory.Create(false));
        }

        [Fact]
        public void VdsEnumeratesDisksVolumesAreasAndMetadataSectors()
        {
            using (var storage = TwoDiskMachine())
            using (var metadata = (IStorageMetadataVds)storage.GetMetadata())
            {
                // VDS names disks with the `\\?\` prefix, unlike the Win32 API service's `\\.\`
                // names.
                Assert.Equal(new[] { @"\\?\PhysicalDrive0", @"\\?\PhysicalDrive1" }, metadata.Disks.Select(d => d.Name));
                var mbr = (DiskMetadataVds)metadata.Disks.First();
                var gpt = (DiskMetadataVds)metadata.Disks.Last();
                Assert.Equal(new object[] { Contracts.Storage.PartitionStyle.Mbr, 0u, 0x1000u }, new object[] { mbr.PartitionStyle, mbr.Number, mbr.Signature });
                Assert.Equal(Contracts.Storage.PartitionStyle.Gpt, gpt.PartitionStyle);

                // The system volume has no drive letter, so its display name is built from its
                // label instead.
                Assert.Equal(new[] { "Volume labeled 'System Reserved'", @"C:\", @"D:\" }, metadata.Volumes.Select(v => v.DisplayName));
                var system = metadata.Volumes.First();
                Assert.True(system.IsSystem && system.IsSimple && !system.IsBoot);
                Assert.Equal(new uint[] { 0, 1, 2 }, metadata.Volumes.Select(v => v.VolumeIndex));
                Assert.Equal(Contracts.Storage.FileSystemType.Ntfs, system.FileSystem);
                // The capacity equals the 8 MiB partition behind the volume.
                Assert.Equal(8 * MiB, system.Capacity);
                Assert.Equal(0x1234, system.SerialNumber);
                // `Assert.Same` checks that the D: volume refers to the very disk object listed in
                // `Disks`, not to a copy.
                Assert.Same(gpt, metadata.Volumes.Last().Disks.Single());
                Assert.Equal(2, mbr.GetVolumes().Count);

                // The MBR disk has no unusable areas, only its two partitions and the free space
                // after them.
                Assert.Equal(new[] { typeof(VdsPartitionDiskArea), typeof(VdsPartitionDiskArea), typeof(VdsUnusedDiskArea) }, mbr.DiskAreas.Select(a => a.GetType()));
                var areas = mbr.DiskAreas.Cast<DiskArea>().ToList();
                // Offsets trace the layout: 1 MiB + 8 MiB = 9 MiB for C:, and 9 + 40 = 49 MiB
                // where the free space starts.
                Assert.Equal(new[] { 1 * MiB, 9 * MiB, 49 * MiB }, areas.Select(a => a.Offset));
                // The unused area is no `PartitionDiskArea`, so an empty letter is appended for
                // it; the system partition has no letter either.
                Assert.Equal(new[] { "", "C:", "" }, areas.Take(2).Cast<PartitionDiskArea>().Select(a => a.DriveLetter).Concat(new[] { "" }));
                Assert.True(((PartitionDiskArea)areas[0]).Bootable);
                // The ESP and MSR partitions have no volume and show up as unusable areas in front
                // of D: and the trailing free space.
                Assert.Equal(new[] { typeof(VdsUnusableDiskArea), typeof(VdsUnusableDiskArea), typeof(VdsPartitionDiskArea), typeof(VdsUnusedDiskArea) }, gpt.DiskAreas.Select(a => a.GetType()));

                // The reserved partition is the GPT disk's metadata; the EFI system partition is not.
                Assert.Equal(2 * MiB / 512, gpt.MetadataSectors.CountSetBits());
                // The MSR starts at 5 MiB, sector 10240, which is set; the ESP starts at sector
                // 2048, which is not.
                Assert.True(gpt.MetadataSectors.GetAt(5 * MiB / 512) && !gpt.MetadataSectors.GetAt(MiB / 512));
                // No sector of the MBR disk counts as metadata on the VDS path.
                Assert.Equal(0ul, mbr.MetadataSectors.CountSetBits());

                // Lookups by id return the same objects that enumeration produced.
                Assert.Same(((VdsPartitionDiskArea)areas[1]).Volume, metadata.FindVolume(((VdsPartitionDiskArea)areas[1]).Volume.Id));
                Assert.Same(mbr.VdsDisk, metadata.FindAdvancedDisk(mbr.Id));
            }
        }

        [Fact]
        public void DiskAreaWidthFactorsSumToOne()
        {
            using (var storage = TwoDiskMachine())
            using (var metadata = (IStorageMetadataVds)storage.GetMetadata())
            {
                foreach (var disk in metadata.Disks)
                {
                    // Each area's width factor is its share of the disk, so the shares must add up
                    // to one within nine decimal places.
                    Assert.Equal(1.0, disk.DiskAreas.Sum(a => a.WidthFactor), 9);
                }
            }
        }

        [Fact]
        public void VdsInitializesPartitionsCleansAndImportsDisks()
        {
            // Three disks in different states: disk0 already in the pack with C:, disk 2
            // unallocated, offline and read-only with no partition style, and GPT disk 3 in an
            // offline foreign pack.
            var machine = VdsMachine.Create(out _pack);
            var disk0 = VdsMachine.Disk(_pack, 0, PartitionStyle.Mbr);
            VdsMachine.Volume(_pack, disk0, new MbrPartition { Offset = MiB, Size = 8 * MiB, MbrPartitionType = 7 }, 'C', "Windows");
            var fresh = VdsMachine.Disk(null, 2, PartitionStyle.Unknown);
            fresh.Status = DiskStatus.Offline;
            fresh.Flags = DiskFlags.ReadOnly;
            machine.AddUnallocated(fresh);
            var foreignPack = new Pack { Name = "Foreign", Status = PackStatus.Offline };
            machine.Providers.OfType<SoftwareProvider>().Single().Add(foreignPack);
            var foreign = VdsMachine.Disk(foreignPack, 3, PartitionStyle.Gpt);
            ServiceLoader.Inventory = machine;

            var service = new VdsService();
            using (var storage = new StorageServiceVds(service, _win32.Object, Mock.Of<ITevoLibWrapper>(), Mock.Of<IWmiWrapperFactory>(), new AdvancedDiskFactory()))
            {
                using (var metadata = (IStorageMetadataVds)storage.GetMetadata())
                {
                    // Initializing takes the single unallocated disk and gives it an MBR layout.
                    storage.InitializeDisk(metadata.UnallocatedDisks.Single(), PartitionStyle.Mbr, metadata);
                    // Importing moves the foreign disk into the default pack, as the next
                    // assertion shows.
                    storage.ImportForeignDisk(foreign.Id, metadata);
                }

                Assert.Equal(new[] { disk0, foreign }, _pack.Disks);
                // The initialized disk ends up in a new pack appended after the existing ones.
                Assert.Equal(new[] { fresh }, machine.Providers.OfType<SoftwareProvider>().Single().Packs.Last().Disks);
                // Initialization also brings the disk online and clears its read-only flag.
                Assert.Equal(new object[] { DiskStatus.Online, DiskFlags.None, PartitionStyle.Mbr }, new object[] { fresh.Status, fresh.Flags, fresh.PartitionStyle });

                var freshPack = machine.Providers.OfType<SoftwareProvider>().Single().Packs.Last();
                using (var helper = new PartitionsHelper(fresh.Id, storage, new AdvancedDiskFactory()))
                {
                    Assert.True(helper.IsInitialized);
                    // A 16 MiB active NTFS primary partition at 1 MiB; the active flag becomes the
                    // MBR boot indicator checked below.
                    helper.CreatePrimaryPartition(MiB, 16 * MiB, true, PartitionType.Ntfs, out var primary, out var primaryVolume);
                    // Placed right after the first partition: 1 MiB + 16 MiB = 17 MiB.
                    helper.CreateSimpleVolume(8 * MiB, out var second, out var secondVolume);
                    Assert.Equal(new[] { MiB, 17 * MiB }, new[] { primary.Offset, second.Offset });
                    Assert.Equal(new[] { primaryVolume.Id, secondVolume.Id }, freshPack.Volumes.Select(v => v.Id));
                    Assert.True(fresh.Partitions.OfType<MbrPartition>().First().BootIndicator);
                    // Both partitions are primary, so no logical partitions exist.
                    Assert.Empty(helper.LogicalPartitions);
                }

                Assert.Equal('D', service.FindNextUnusedDriveLetter('C'));

                // The metadata is read again with `force: true` after the helper changed the disk.
                using (var metadata = (IStorageMetadataVds)storage.GetMetadata(force: true))
                {
                    // Uninitializing returns the disk to the unallocated list and removes its
                    // partitions and the pack's volumes.
                    storage.UninitializeDisk(metadata.FindDisk(fresh.Id));
                }

                Assert.Equal(new[] { fresh }, machine.UnallocatedDisks);
                Assert.Empty(fresh.Partitions);
                Assert.Empty(freshPack.Volumes);
            }
        }

        [Fact]
        public void RestoreDiffDeletesCreatesAndFlagsPartitions()
        {
            var machine = VdsMachine.Create(out _pack);
            var disk = VdsMachine.Disk(_pack, 0, PartitionStyle.Mbr);
            // An active 8 MiB system partition at 1 MiB and a 40 MiB C: partition at 9 MiB;
            // everything after 49 MiB is free.
            VdsMachine.Volume(_pack, disk, new MbrPartition { Offset = MiB, Size = 8 * MiB, MbrPartitionType = 7, BootIndicator = true }, ' ', "System", VolumeFlags.Active);
            VdsMachine.Volume(_pack, disk, new MbrPartition { Offset = 9 * MiB, Size = 40 * MiB, MbrPartitionType = 7 }, 'C', "Old");
            ServiceLoader.Inventory = machine;

            // Two snapshots are taken: `original` stays as read, `wanted` is edited to the target
            // layout and then compared with it.
            using (var storage = new StorageServiceVds(new VdsService(), _win32.Object, Mock.Of<ITevoLibWrapper>(), Mock.Of<IWmiWrapperFactory>(), new AdvancedDiskFactory()))
            using (var original = (IStorageMetadataVds)storage.GetMetadata())
            using (var wanted = (IStorageMetadataVds)storage.GetMetadata())
            {
                // The wanted layout: the 40 MiB partition gives way to a 20 MiB one, the first loses its active flag.
                var current = (DiskMetadataVds)wanted.Disks.Single();
                var areas = current.DiskAreas.ToList();
                var old = (PartitionDiskArea)areas[1];
                // Freeing C: leaves one unused area at 9 MiB, so the new free area is merged with
                // the free space that followed it.
                current.ReplaceDiskArea(old, new VdsUnusedDiskArea(current.VdsDisk, current, old.Offset, old.Size));
                Assert.Equal(new[] { 9 * MiB }, current.DiskAreas.OfType<UnusedDiskAreaBase>().Select(a => a.Offset));
                // The new 20 MiB partition area for E:, not bootable, described by a mocked extent
                // at 9 MiB.
                var created = new VdsPartitionDiskArea(current.VdsDisk, current, "E:", "New", false, null, null, Mock.Of<IVdsDiskExtent>(e => e.Offset == 9 * MiB && e.Size == 20 * MiB));
                // Replacing the merged free area with the 20 MiB partition leaves new free space
                // at 29 MiB, as asserted below.
                current.ReplaceDiskArea(current.DiskAreas.Last(), created);
                ((PartitionDiskArea)areas[0]).Bootable = false;
                Assert.Equal(new[] { MiB, 9 * MiB, 29 * MiB }, current.DiskAreas.Select(a => a.Offset));
                // `Sum` has no `ulong` overload, hence the `decimal` sum; the areas cover
                // everything but the first MiB before the first partition.
                Assert.Equal(disk.Size - MiB, (ulong)current.DiskAreas.Sum(a => (decimal)a.Size));

                var changes = storage.GetVdsDiskChanges(original, current);
                // The change list holds one delete, two creates and one boot flag change, in this
                // order.
                Assert.Equal(
                    new[] { typeof(VdsDeletePartitionDiskChange), typeof(VdsCreatePartitionDiskChange), typeof(VdsCreatePartitionDiskChange), typeof(VdsBootableFlagChange) },
                    changes.Select(c => c.GetType()));
                // The description gives the size in MB and the drive letter of the deleted
                // partition.
                Assert.Equal("Delete the 40 MB partition C:", changes[0].Description);

                // The second create is left out; running the other three yields the target
                // partitions and flags.
                changes[0].Run();
                changes[2].Run();
                changes[3].Run();
                Assert.All(changes.Where(c => c != changes[1]), c => Assert.Equal(DiskChangeStatus.Done, c.Status));
                Assert.Equal(new[] { MiB, 9 * MiB }, disk.Partitions.Select(p => p.Offset));
                Assert.Equal(20 * MiB, disk.Partitions.Last().Size);
                Assert.False(disk.Partitions.OfType<MbrPartition>().First().BootIndicator);
            }
        }

        [Fact]
        public void PartitionDimensionsFollowAlignmentTracksAndAreaSize()
        {
            using (var storage = TwoDiskMachine())
            using (var metadata = (IStorageMetadataVds)storage.GetMetadata())
            {
                // All placements below use the MBR disk of the two-disk machine; the unused areas
                // are built by hand.
                IVdsDisk mbr = ((DiskMetadataVds)metadata.Disks.First()).VdsDisk;
                ulong offset, length;
                // With no alignment, the start at sector 1 is moved up to the next track, 63 × 512
                // bytes, and the requested length is kept.
                DiskMetadataVds.ComputePartitionDimensions(new VdsUnusedDiskArea(mbr, null, 512, 32 * MiB), 10 * MiB, 0, out offset, out length);
                Assert.Equal(new[] { 63ul * 512, 10 * MiB }, new[] { offset, length });

                // With 1 MiB alignment, offset 0x100200 rounds up to 0x200000 and the length of
                // 1.5 MiB rounds up to 2 MiB.
                DiskMetadataVds.ComputePartitionDimensions(new VdsUnusedDiskArea(mbr, null, 0x100200, 32 * MiB), 0x180000, 0x100000, out offset, out length);
                Assert.Equal(new ulong[] { 0x200000, 0x200000 }, new[] { offset, length });
                // The aligned offset moves the partition's end past the area's end.
                Assert.Throws<InvalidOperationException>(() => DiskMetadataVds.ComputePartitionDimensions(new VdsUnusedDiskArea(mbr, null, 0x100200, 0x200000), 0x180000, 0x100000, out offset, out length));

                // Asking for 9 MiB out of an 8 MiB area fails, and the message reports the 1 MB
                // shortfall.
                var error = Assert.Throws<InvalidOperationException>(() => DiskMetadataVds.ComputePartitionDimensions(new VdsUnusedDiskArea(mbr, null, 2 * MiB, 8 * MiB), 9 * MiB, 0, out offset, out length));
                Assert.Contains("1 MB too small", error.Message);
            }
        }

        [Fact]
        public void PrettyPrintListsVolumesAndDisks()
        {
            using (var storage = TwoDiskMachine())
            using (var metadata = (IStorageMetadataVds)storage.GetMetadata())
            {
                string text = metadata.PrettyPrint();
                // The dump opens with a header naming the storage service type.
                Assert.StartsWith("Storage metadata:" + Environment.NewLine + "  Storage service: " + typeof(StorageServiceVds), text);
                // Capacities are printed in bytes followed by MB: 8388608 bytes is 8 MiB.
                Assert.Contains("      Capacity: 8388608 (8 MB)", text);
                Assert.Contains("        Disk " + metadata.Disks.First().Id, text);
                Assert.Contains(@"      Volumes on this disk: Volume labeled 'System Reserved',C:\", text);
                Assert.DoesNotContain("Error:", text);

                // When the mount point lookup fails, the display name falls back to the label, and
                // with an empty label to the GUID name.
                _win32.Setup(w => w.GetVolumeMountPoint(It.IsAny<VolumeName>())).Throws(new Win32ApiFailedException("gone", 2));
                Assert.Equal("Data", storage.GetVolumeDisplayName(new VolumeName(@"\\?\Volume{1}\", "Data")));
                Assert.Equal(@"\\?\Volume{1}\", storage.GetVolumeDisplayName(new VolumeName(@"\\?\Volume{1}\", "")));
            }
        }

        /// <summary>An MBR disk with an active system partition and C:, a GPT disk with ESP, MSR and D:.</summary>
        private StorageServiceVds TwoDiskMachine()
        {
            // The MBR disk holds an active system volume with no letter and C:; the GPT disk holds
            // bare ESP and MSR partitions and D:.
            var machine = VdsMachine.Create(out _pack);
            var mbr = VdsMachine.Disk(_pack, 0, PartitionStyle.Mbr);
            VdsMachine.Volume(_pack, mbr, new MbrPartition { Offset = MiB, Size = 8 * MiB, MbrPartitionType = 7, BootIndicator = true }, ' ', "System Reserved", VolumeFlags.Active | VolumeFlags.SystemVolume);
            VdsMachine.Volume(_pack, mbr, new MbrPartition { Offset = 9 * MiB, Size = 40 * MiB, MbrPartitionType = 7 }, 'C', "Windows", VolumeFlags.BootVolume);
            var gpt = VdsMachine.Disk(_pack, 1, PartitionStyle.Gpt);
            gpt.Add(new GptPartition { Offset = MiB, Size = 4 * MiB, GptPartitionType = Esp });
            gpt.Add(new GptPartition { Offset = 5 * MiB, Size = 2 * MiB, GptPartitionType = Msr });
            VdsMachine.Volume(_pack, gpt, new GptPartition { Offset = 7 * MiB, Size = 32 * MiB, GptPartitionType = BasicData }, 'D', "Logs");
            // The inventory is set before the service is built, as in each test here.
            ServiceLoader.Inventory = machine;
            // The caller owns and disposes the returned service.
            return new StorageServiceVds(new VdsService(), _win32.Object, Mock.Of<ITevoLibWrapper>(), Mock.Of<IWmiWrapperFactory>(), new AdvancedDiskFactory());
        }
    }
}
