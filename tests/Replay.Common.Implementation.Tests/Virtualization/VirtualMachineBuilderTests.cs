/*
 * Runs the Windows and Linux virtual machine builders end to end against a mocked target machine
 * whose disks are flat files, using the real readers and writer of the copy pipeline. Each builder
 * is given source disks and volumes, then the sectors and blocks to copy. Prepare reports the
 * export sizes and disk order to the machine, Start copies through WorkerTask, and later calls
 * rewrite partition-table or boot-sector geometry and write post-processing changes. Each test
 * reads the target files back and compares them byte for byte.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Moq;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Containers.Implementation.Collections;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Win32Api;
using Replay.Common.Implementation.Virtualization;
using Xunit;

namespace Replay.Common.Implementation.Tests.Virtualization
{
    public class VirtualMachineBuilderTests
    {
        const ulong MiB = SourceMachine.MiB;

        // A target machine whose disks are flat files (files: disk name -> path) with a 255/63 geometry.
        static Mock<IVirtualMachine> Target(SourceMachine source, Dictionary<string, string> files)
        {
            var vm = new Mock<IVirtualMachine>();
            vm.SetupGet(m => m.Location).Returns(new VmwareWorkstationVirtualMachineLocation(Path.GetTempPath(), "vm"));
            // The list is built on each call, so disks added later through AddNewDisk show up.
            vm.SetupGet(m => m.DiskNames).Returns(() => files.Keys.ToList());
            vm.SetupGet(m => m.HeadsPerCylinder).Returns((ushort)255);
            vm.SetupGet(m => m.SectorsPerHead).Returns((ushort)63);
            // AddNewDisk creates a file sized by the product of its two size arguments and records
            // it under the disk name.
            vm.Setup(m => m.AddNewDisk(It.IsAny<string>(), It.IsAny<ulong>(), It.IsAny<ulong>(), It.IsAny<Func<object, int, bool>>(), It.IsAny<object>(), It.IsAny<StorageBusType>()))
                .Callback((string name, ulong sectors, ulong size, Func<object, int, bool> progress, object data, StorageBusType bus) => files[name] = source.NewFile(sectors * size));
            // Converts an LBA to cylinder, head and sector for 255 heads and 63 sectors: LBA 2048
            // gives cylinder 0, head 32 (2048 / 63) and sector 33 (2048 % 63 + 1).
            vm.Setup(m => m.TranslateSectorOffsetToChsTuple(It.IsAny<ulong>(), "disk0"))
                .Returns((ulong lba, string name) => Tuple.Create((ushort)(lba / (255 * 63)), (ushort)(lba / 63 % 255), (ushort)(lba % 63 + 1)));
            var handle = new Mock<IVirtualMachineDisksHandle>();
            // Each GetDisk call wraps the disk's current file in a new file-backed mock.
            handle.Setup(h => h.GetDisk(It.IsAny<string>())).Returns((string name) => SourceMachine.FileDisk(files[name]).Object);
            vm.Setup(m => m.OpenDisks()).Returns(handle.Object);
            return vm;
        }

        static IVirtualMachineBuilder Builder(bool linux, IWin32 win32, IVirtualMachine vm)
        {
            return linux
                ? (IVirtualMachineBuilder)new VirtualMachineBuilderLinux(new DiskReader(), new VolumeReader(), new VirtualDiskWriter(), win32, vm, CancellationToken.None)
                : new VirtualMachineBuilderWindows(new DiskReader(), new VolumeReader(), new VirtualDiskWriter(), win32, vm, CancellationToken.None);
        }

        [Fact]
        public void BuildsTheTargetDiskAndFixesItsPartitionTableGeometry()
        {
            using (var source = new SourceMachine())
            {
                // Sector 0: an MBR whose first partition is the volume (sectors 2048-4095), CHS fields zero.
                var mbr = new byte[512];
                // Partition entry 0 starts at byte 446, with type 7 at +4, start LBA 2048 at +8
                // and a length of 2048 sectors at +12; its CHS bytes stay zero.
                mbr[446 + 4] = 7;
                BitConverter.GetBytes(2048u).CopyTo(mbr, 446 + 8);
                BitConverter.GetBytes(2048u).CopyTo(mbr, 446 + 12);
                // The bytes 0x55 0xAA at offset 510 are the MBR signature.
                mbr[510] = 0x55;
                mbr[511] = 0xAA;
                using (var disk = new FileStream(source.DiskPath, FileMode.Open))
                {
                    disk.Write(mbr, 0, 512);
                }

                var files = new Dictionary<string, string>();
                Mock<IVirtualMachine> vm = Target(source, files);
                IVirtualDiskExportInfo[] infos = null;
                // Captures the export info that Prepare reports to the target machine.
                vm.Setup(m => m.VerifyVirtualDisksExportInfo(It.IsAny<IEnumerable<IVirtualDiskExportInfo>>()))
                    .Callback((IEnumerable<IVirtualDiskExportInfo> i) => infos = i.ToArray());
                var sectors = new SparseBitmap(4096);
                // Only sector 0, the MBR, is copied from the disk.
                sectors.SetRange(0, 1, true);
                var blocks = new SparseBitmap(128);
                // Volume blocks 3 and 4 are copied.
                blocks.SetRange(3, 2, true);

                using (IVirtualMachineBuilder builder = Builder(false, null, vm.Object))
                {
                    builder.AddDisk(source.Disk.Object);
                    builder.AddVolume(source.Volume.Object);
                    // Prepare refuses to run while the disk's sectors to copy have not been set.
                    Assert.Equal("At least one source disk is missing the property: DiskObj or SectorsToCopy.",
                        Assert.Throws<InvalidOperationException>(() => builder.Prepare(null)).Message);
                    builder.SetDiskSectorsToCopy(source.Disk.Object, false, source.SourceDisk(), sectors);
                    builder.SetVolumeBlocksToCopy(source.Volume.Object, source.SourceVolume(), blocks);
                    builder.Prepare(null);

                    var info = Assert.Single(infos);
                    // One sector plus two 8192-byte blocks gives 512 + 16384 = 16896 bytes.
                    Assert.Equal(512 + 2 * 8192UL, info.BytesToExport);
                    Assert.Equal(2 * MiB, info.CapacityInBytes);
                    // The source disk is reported as the only boot disk, number 0.
                    vm.Verify(m => m.ReorderDisks(It.Is<DiskOrderingInfo>(o => o.BootDiskNumbers.Single() == 0)));

                    builder.Start(null);
                    builder.WorkerTask.Wait();
                    Assert.False(builder.IsFaulted);
                    // After the worker finishes, every byte counted in Prepare has been processed.
                    Assert.Equal(builder.TotalBytesToProcess, builder.TotalBytesProcessed);
                    Assert.Equal(2 * 8192UL, builder.VolumesStatus[source.Name].BytesProcessed);
                    Assert.Equal(TaskStatus.RanToCompletion, builder.GetVolumeWorkerTask(source.Volume.Object).Status);

                    // Rewrites the CHS fields of the copied MBR from the target's 255/63 geometry.
                    builder.CorrectDiskGeometryOnMasterBootRecord(source.Disk.Object);
                }

                byte[] target = File.ReadAllBytes(files["disk0"]);
                // LBA 2048 is 0/32/33 and LBA 4095 is 0/65/1 (head; sector | cylinder bits 8-9; cylinder).
                mbr[446 + 1] = 32;
                mbr[446 + 2] = 33;
                // LBA 4095 is exactly 65 × 63, so the end address is head 65, sector 1 and
                // cylinder 0, and both cylinder bytes stay zero.
                mbr[446 + 5] = 65;
                mbr[446 + 6] = 1;
                // The MBR is copied unchanged except for its CHS fields.
                Assert.Equal(mbr, target.Take(512));
                // Volume blocks land at 1 MiB plus their offset in the volume.
                Assert.Equal(SourceMachine.Bytes(source.VolumePath, 3 * 8192, 2 * 8192), target.Skip((int)MiB + 3 * 8192).Take(2 * 8192));
                // The rest of the first MiB, which was not selected for copying, stays zero.
                Assert.True(target.Skip(512).Take((int)MiB - 512).All(b => b == 0));
            }
        }

        [Fact]
        public void FixesTheBootSectorAndWritesPostProcessingChangesWithTheirChangeLog()
        {
            using (var source = new SourceMachine())
            {
                // The boot sector of the volume mounted locally, with a 16 heads / 32 sectors geometry.
                string bootSector = source.NewFile(512, true);
                byte[] original = File.ReadAllBytes(bootSector);
                // Bytes 24-25 hold the sectors per track (32) and bytes 26-27 the heads (16),
                // little-endian.
                original[24] = 32;
                original[25] = 0;
                original[26] = 16;
                original[27] = 0;
                File.WriteAllBytes(bootSector, original);
                const string mountPoint = @"\\?\Volume{2}\";
                var win32 = new Mock<IWin32>();
                var reader = new Mock<INativeIOReader>();
                // Reads and writes of the locally mounted volume go to the boot-sector file.
                reader.Setup(r => r.StartRead(It.IsAny<IBuffer<byte>>(), It.IsAny<uint>(), It.IsAny<ulong>(), It.IsAny<ulong>(), It.IsAny<object>()))
                    .Returns((IBuffer<byte> b, uint at, ulong offset, ulong length, object s) => SourceMachine.Read(bootSector, b, at, offset, length));
                var writer = new Mock<INativeIOWriter>();
                // Only a 512-byte write at offset 0 is expected.
                writer.Setup(w => w.StartWrite(It.IsAny<IBuffer<byte>>(), 0, 0, 512, It.IsAny<object>()))
                    .Callback((IBuffer<byte> b, uint at, ulong offset, ulong length, object s) => SourceMachine.Write(bootSector, b, offset, length))
                    .Returns(Task.FromResult(new NativeIOOp()));
                win32.Setup(w => w.OpenFileForRead(mountPoint, true)).Returns(reader.Object);
                win32.Setup(w => w.OpenFileForWrite(mountPoint, true)).Returns(writer.Object);

                string changed = source.NewFile(MiB, true);
                var blocks = new SparseBitmap(128);
                // Changed blocks 5, 6 and 9 of the volume are written to the target.
                blocks.SetRange(5, 2, true);
                blocks.SetRange(9, 1, true);
                // The driver's change log: two clusters at volume byte 0x40000 (cluster 64, disk byte 1 MiB + 256 KiB).
                var changeLog = new[] { Tuple.Create(64 * 4096UL, 8192UL) };
                // Both builders run, each against a fresh target disk.
                foreach (bool linux in new[] { false, true })
                {
                    var files = new Dictionary<string, string> { { "disk0", source.NewFile(2 * MiB, true) } };
                    using (IVirtualMachineBuilder builder = Builder(linux, win32.Object, Target(source, files).Object))
                    {
                        builder.AddDisk(source.Disk.Object);
                        builder.AddVolume(source.Volume.Object);
                        // Copies the changed blocks and writes the change-log area that changeLog
                        // describes.
                        builder.WritePostProcessingChangesToVolume(source.Volume.Object, source.SourceVolume(changed), changeLog, blocks);
                        if (!linux)
                        {
                            // Only the Windows builder fixes the boot sector here, and the check
                            // after the loop covers that one call.
                            builder.CorrectDiskGeometryOnBootSector(source.Volume.Object, new VolumeName(mountPoint));
                        }
                    }

                    byte[] target = File.ReadAllBytes(files["disk0"]);
                    foreach (int block in new[] { 5, 6, 9 })
                    {
                        // Each changed block lands at 1 MiB plus block × 8192 on the target disk.
                        Assert.Equal(SourceMachine.Bytes(changed, (ulong)block * 8192, 8192), target.Skip((int)MiB + block * 8192).Take(8192));
                    }

                    // Windows packs {offset, length} byte records of the changed blocks and clears the rest; Linux clears it all.
                    var records = new ulong[1024];
                    // The change-log area is read as 1024 ulongs at disk byte 1 MiB + 0x40000.
                    Buffer.BlockCopy(target, (int)(MiB + 64 * 4096), records, 0, 8192);
                    // Blocks 5 and 6 are adjacent, so Windows merges them into one record of 16384
                    // bytes at offset 40960; block 9 gives offset 73728 and length 8192.
                    Assert.Equal(linux ? new ulong[4] : new ulong[] { 5 * 8192, 2 * 8192, 9 * 8192, 8192 }, records.Take(4));
                    Assert.All(records.Skip(4), r => Assert.Equal(0UL, r));
                }

                byte[] fixedSector = File.ReadAllBytes(bootSector);
                // Only the sectors-per-track and heads fields change, to the target's 63 and 255.
                original[24] = 63;
                original[26] = 255;
                Assert.Equal(original, fixedSector);
            }
        }
    }
}
