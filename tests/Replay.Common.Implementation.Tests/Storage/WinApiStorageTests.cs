/*
 * Checks the storage service that works through the Win32 API, using a Moq fake of `IWin32` whose
 * disk layouts and raw reads come from two `DiskImage` files. The constructor wires everything:
 * `Disk` registers geometry, layout and a reader for each image, and `Volume` registers extents,
 * file system data and mount points for each volume. Volume enumeration returns only C:, E: and
 * D:; the recovery volume is reachable only through its device name. The tests cover enumeration
 * of disks, volumes, special partitions and cluster-to-sector mapping, which sectors count as
 * metadata (boot track, EBR chain, GPT structures, disk tail), and raw reads that return zeros for
 * bad clusters. `Dispose` clears the static device hook and disposes both images.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Moq;
using Replay.Common.Containers.Implementation.Buffers;
using Replay.Common.Containers.Implementation.Collections;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Storage;
using Replay.Common.Contracts.Storage.Win32Api;
using Replay.Common.Contracts.TevoLib;
using Replay.Common.Contracts.Win32Api;
using Replay.Common.Contracts.Win32Api.NativeTypes;
using Replay.Common.Contracts.WmiApi;
using Replay.Common.Implementation.Storage;
using Replay.Common.Implementation.Win32Api;
using Replay.Common.NativeWrapper.Metadata;
using Xunit;
using DriveType = Replay.Common.Contracts.Win32Api.NativeTypes.DriveType;

namespace Replay.Common.Implementation.Tests.Storage
{
    /// <summary>
    /// A machine seen through a Win32 fake: an MBR disk (active C:, a recovery partition, an
    /// extended partition with two logical drives, E: on the first) and a GPT disk (EFI system,
    /// MSR, D:). Layouts and raw reads come from the disk images.
    /// </summary>
    [Collection("Storage host")]
    public class WinApiStorageTests : IDisposable
    {
        private const ulong MiB = DiskImage.MiB;
        private static readonly Guid Esp = new Guid("c12a7328-f81f-11d2-ba4b-00a0c93ec93b");
        private static readonly Guid Msr = new Guid("e3c9e316-0b5c-4db8-817d-f92df00215ae");
        private static readonly Guid BasicData = new Guid("ebd0a0a2-b9e5-4433-87c0-68b6b72699c7");

        /// <summary>
        /// A bare mock with no default setups; every call the service makes is set up in the
        /// constructor or in a test.
        /// </summary>
        private readonly Mock<IWin32> _win32 = new Mock<IWin32>();
        /// <summary>
        /// Tuples are (type, first sector, sector count, active); `Logicals` takes the extended
        /// partition's start and (EBR sector, data start, sector count) for each logical drive, and
        /// each drive is 14336 sectors, 7 MiB.
        /// </summary>
        private readonly DiskImage _mbr = new DiskImage(64 * MiB)
            .Mbr(0xCAFE, (0x07, 2048, 16384, true), (0x27, 18432, 8192, false), (0x05, 27648, 65536, false))
            .Logicals(27648, (27648, 29696, 14336), (44032, 46080, 14336));
        /// <summary>
        /// Tuples are (type, first LBA, last LBA), inclusive: ESP 8192 sectors, MSR 2048 sectors
        /// and basic data 65536 sectors (32 MiB); the disk GUID is new on each run.
        /// </summary>
        private readonly DiskImage _gpt = new DiskImage(64 * MiB)
            .Gpt(Guid.NewGuid(), (Esp, 2048, 10239), (Msr, 10240, 12287), (BasicData, 12288, 77823));

        public WinApiStorageTests()
        {
            // Five volume device names, one for each `Volume` call below, plus the drive letter
            // and both disks.
            DeviceConfiguration.DosDeviceNames = () => Enumerable.Range(1, 5).Select(n => "HarddiskVolume" + n).Concat(new[] { "C:", "PhysicalDrive1", "PhysicalDrive0" });
            Disk(0, _mbr);
            Disk(1, _gpt);
            // Arguments are (letter, volume device number, disk number, start sector, sector
            // count, mount point); R and S have no mount point.
            Volume("C", 1, 0, 2048, 16384, @"C:\");
            Volume("R", 2, 0, 18432, 8192, null);
            Volume("E", 3, 0, 29696, 14336, @"E:\");
            Volume("S", 4, 1, 2048, 8192, null);
            Volume("D", 5, 1, 12288, 65536, @"D:\");
            // R and S are left out of enumeration, so the service must find them by other means.
            _win32.Setup(w => w.EnumVolumes()).Returns(new[] { "C", "E", "D" }.Select(GuidName));
            // Resolves the recovery volume's device path to its GUID name.
            _win32.Setup(w => w.GetVolumeNameForVolumeDeviceName(@"\Device\HarddiskVolume2")).Returns(new VolumeName(GuidName("R")));
        }

        public void Dispose()
        {
            DeviceConfiguration.DosDeviceNames = null;
            _mbr.Dispose();
            _gpt.Dispose();
        }

        [Fact]
        public void WinApiEnumeratesDisksVolumesAndCustomPartitions()
        {
            // D: is a cluster shared volume; the driver library names it without the trailing backslash.
            var csv = new CsvVolumeInfo { VolumeName = new VolumeName(@"\\?\Volume{D}") };
            var tevo = Mock.Of<ITevoLibWrapper>(t => t.CsvEnumVolumes() == new[] { csv });
            using (var storage = new StorageServiceWinApi(_win32.Object, tevo, Mock.Of<IWmiWrapperFactory>()))
            {
                var metadata = storage.GetMetadata();

                Assert.Equal(new[] { @"\\.\PhysicalDrive0", @"\\.\PhysicalDrive1" }, metadata.Disks.Select(d => d.Name));
                var mbr = metadata.Disks.First();
                // The capacity comes from the geometry, which reports the 64 MiB image size.
                Assert.Equal(new object[] { PartitionStyle.Mbr, 0xCAFEu, 64 * MiB, false }, new object[] { mbr.PartitionStyle, mbr.Signature, mbr.Capacity, mbr.IsDynamic });
                // The GPT disk id is compared with the layout read back from the image, because
                // the GUID is random.
                Assert.Equal(((DiskLayoutInfoGpt)_gpt.ReadLayout()).DiskId, metadata.Disks.Last().Id);

                // Enumerated C: and E: come first, then the ESP and recovery partitions found from
                // the layouts, and D: last as a CSV volume.
                Assert.Equal(
                    new[] { typeof(VolumeMetadataWinApi), typeof(VolumeMetadataWinApi), typeof(UefiVolumeMetadata), typeof(RecoveryVolumeMetadataMbr), typeof(CsvVolumeMetadata) },
                    metadata.Volumes.Select(v => v.GetType()));
                Assert.Equal(new[] { @"C:\", @"E:\", "EFI System Partition 6 on disk 1", "Recovery Partition 1 on disk 0", @"D:\" }, metadata.Volumes.Select(v => v.DisplayName));
                Assert.Equal(new uint[] { 0, 2, 8 }, metadata.Volumes.Where(v => v.PrimaryMountPoint != "").Select(v => v.VolumeIndex));
                // The CSV volume has the CsvFs file system and a 32 MiB size, which is the 65536 ×
                // 512 bytes from `GetPartitionSize`.
                Assert.Equal(new object[] { FileSystemType.CsvFs, GuidName("D"), 32 * MiB }, new object[] { metadata.Volumes.Last().FileSystem, metadata.Volumes.Last().Name.GuidName, metadata.Volumes.Last().Capacity });

                var c = metadata.Volumes.First();
                // 16384 sectors × 512 = 8 MiB; the 4096-byte allocation unit comes from the NTFS
                // data, and the boot indicator comes from the active MBR entry.
                Assert.Equal(new object[] { FileSystemType.Ntfs, 8 * MiB, 4096ul, true, true, 1 }, new object[] { c.FileSystem, c.Capacity, c.AllocationUnitSize, c.IsSimple, c.HasBootIndicator, c.Disks.Count });
                // The MBR disk lists the volumes whose extents lie on disk 0: C:, E: and the
                // recovery partition.
                Assert.Equal(new[] { c, metadata.Volumes.ElementAt(1), metadata.Volumes.ElementAt(3) }, mbr.GetVolumes());

                var uefi = (UefiVolumeMetadata)metadata.Volumes.ElementAt(2);
                Assert.True(uefi.IsSystem);
                // The ESP is 8192 sectors, 4 MiB.
                Assert.Equal(new object[] { FileSystemType.Fat32, 4 * MiB, PartitionType.PartitionSystem }, new object[] { uefi.FileSystem, uefi.Capacity, uefi.PartitionType });
                Assert.Equal(GuidName("R"), metadata.Volumes.ElementAt(3).Name.GuidName);

                // A cluster of a simple volume maps to the disk sector behind it.
                var mapping = c.TranslateLogicalRangeToPhysical(10, 2).Single();
                Assert.Equal(new ulong[] { 0, 10, 2, 2048 + 80 }, new ulong[] { mapping.DiskNumber, mapping.LogicalClusterOffset, mapping.LogicalClusterLength, mapping.PhysicalSectorOffset });
                // The ESP maps unit 3 to sector 2048 + 3 = 2051, one sector per unit.
                mapping = uefi.TranslateLogicalRangeToPhysical(3, 1).Single();
                Assert.Equal(new ulong[] { 1, 2051 }, new ulong[] { mapping.DiskNumber, mapping.PhysicalSectorOffset });
            }
        }

        [Fact]
        public void MetadataSectorsCoverMbrTrackEbrChainGptAndDiskTail()
        {
            using (var storage = new StorageServiceWinApi(_win32.Object, Mock.Of<ITevoLibWrapper>(), Mock.Of<IWmiWrapperFactory>()))
            {
                var metadata = storage.GetMetadata();
                var mbr = metadata.Disks.First().MetadataSectors;
                // The 63-sector first track, the 2048 sectors from each EBR to its logical drive's
                // data (27648 to 29696 and 44032 to 46080), and the last 2048 sectors of the
                // 131072-sector disk.
                Assert.Equal(63ul + 2048 + 2048 + 2048, mbr.CountSetBits());
                // After each set run, the next set sector is the next EBR, and after the last EBR
                // it is the disk tail at 131072 − 2048 = 129024.
                Assert.Equal(new ulong[] { 27648, 44032, 129024 }, new[] { mbr.GetNextSetBit(63), mbr.GetNextSetBit(27648 + 2048), mbr.GetNextSetBit(44032 + 2048) });
                Assert.True(mbr.GetAt(27648) && mbr.GetAt(44032 + 2047) && !mbr.GetAt(29696) && mbr.GetAt(129024));

                var gpt = metadata.Disks.Last().MetadataSectors;
                // 34 sectors for the protective MBR, header and 32 entry sectors, 33 for the
                // backup entries and header at the end, plus the 8192-sector ESP and the
                // 2048-sector MSR.
                Assert.Equal(34ul + 33 + 8192 + 2048, gpt.CountSetBits());
                Assert.True(gpt.GetAt(33) && !gpt.GetAt(34) && gpt.GetAt(2048) && gpt.GetAt(12287) && !gpt.GetAt(12288) && gpt.GetAt(131071));
            }
        }

        [Fact]
        public void EbrChainIsFollowedPastAGapAfterALogicalPartition()
        {
            // A gap after the first logical drive; the third EBR directly follows the second's data.
            using (var gap = new DiskImage(64 * MiB)
                .Mbr(0xCAFE, (0x07, 2048, 16384, true), (0x27, 18432, 8192, false), (0x05, 27648, 65536, false))
                .Logicals(27648, (27648, 29696, 14336), (45056, 47104, 14336), (61440, 63488, 14336)))
            {
                // The newer setup replaces the constructor's for disk 0, so the service reads the
                // gap image.
                Disk(0, gap);
                using (var storage = new StorageServiceWinApi(_win32.Object, Mock.Of<ITevoLibWrapper>(), Mock.Of<IWmiWrapperFactory>()))
                {
                    // Read along the chain, the second EBR's metadata runs up to its logical drive.
                    var sectors = storage.GetMetadata().Disks.First().MetadataSectors;
                    // The run from the second EBR ends exactly where its drive's data starts at
                    // 47104.
                    Assert.True(sectors.GetAt(45056) && sectors.GetAt(47103) && !sectors.GetAt(47104));
                }
            }
        }

        [Fact]
        public void RawReadsOfDiskAndVolumeSkipBadClusters()
        {
            // Three 4096-byte clusters filled with 'A', 'B' and 'C', to tell them apart after the
            // read.
            var data = new byte[3 * 4096];
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = (byte)('A' + i / 4096);
            }

            // Written at sector 12288, the start of D:.
            _gpt.Write(12288, data);
            var allocated = new SparseBitmap(8192);
            allocated.SetRange(0, 3, true);
            var handle = Mock.Of<IFileHandle>();
            // The reader is created per call, starts at D:'s byte offset and treats cluster 1 as
            // bad.
            _win32.Setup(w => w.OpenFileForRead(GuidName("D"), true))
                .Returns(() => new ImageReader(_gpt.Path, 12288 * 512, new ClusterExtent { ClusterOffset = 1, ClusterLength = 1 }));
            _win32.Setup(w => w.GetNtfsVolumeData(It.IsAny<IFileHandle>())).Returns(new NtfsVolumeDataBuffer { BytesPerCluster = 4096, TotalClusters = 8192 });
            _win32.Setup(w => w.GetVolumeBitmap(It.IsAny<IFileHandle>())).Returns(allocated);
            _win32.Setup(w => w.GetPartitionSize(It.IsAny<IFileHandle>())).Returns(32 * MiB);

            using (var storage = new StorageServiceWinApi(_win32.Object, Mock.Of<ITevoLibWrapper>(), Mock.Of<IWmiWrapperFactory>()))
            {
                var output = new MemoryStream();
                using (var disk = storage.OpenDisk(storage.GetMetadata().Disks.First()))
                {
                    // Copies the first 512-byte sector of disk 0, which holds the MBR.
                    disk.ReadAndCopy(0, 512, new BinaryWriter(output));
                }

                // The 0xCAFE disk signature is stored little-endian at byte 440.
                Assert.Equal(new byte[] { 0xFE, 0xCA, 0, 0 }, output.ToArray().Skip(440).Take(4));
                Assert.Equal(new byte[] { 0x55, 0xAA }, output.ToArray().Skip(510));

                using (var volume = storage.OpenVolume(new VolumeName(GuidName("D"))))
                {
                    // The cluster count comes from the NTFS data, the size from `GetPartitionSize`
                    // and the three allocated clusters from the bitmap.
                    Assert.Equal(new ulong[] { 4096, 8192, 32 * MiB, 3 }, new[] { volume.BytesPerCluster, volume.TotalClusters, volume.PartitionSize, volume.GetAllocatedClusters().CountSetBits() });
                    // Ranges are in bytes: 4096 lies in bad cluster 1, and 8192 to 12287 is
                    // cluster 2, which is intact.
                    Assert.True(volume.ContainsBadClusters(4096, 1) && !volume.ContainsBadClusters(8192, 4096));

                    // Reading from byte 100 over 3 × 4096 − 100 bytes reaches the end of the third
                    // cluster.
                    var read = new byte[3 * 4096 - 100];
                    volume.StartRead(new AdHocBuffer<byte>(read), 0, 100, (ulong)read.Length, null).Wait();
                    // The first 3996 bytes are the rest of cluster 0.
                    Assert.Equal(data.Skip(100).Take(4096 - 100), read.Take(4096 - 100));
                    // Bad cluster 1 is not read and comes back as zeros.
                    Assert.All(read.Skip(4096 - 100).Take(4096), b => Assert.Equal(0, b));
                    // Cluster 2 starts at index 8192 − 100 in the read buffer.
                    Assert.Equal(data.Skip(8192), read.Skip(8192 - 100));

                    volume.CloseForReading();
                    // Once reading is closed, the reader is no longer available.
                    Assert.Throws<InvalidOperationException>(() => volume.Reader);
                }
            }
        }

        private static string GuidName(string letter) => @"\\?\Volume{" + letter + @"}\";

        private void Disk(int number, DiskImage image)
        {
            string name = @"\\.\PhysicalDrive" + number;
            _win32.Setup(w => w.GetDiskGeometryInformation(name)).Returns(new DiskGeometryInfo
            {
                MediaType = MediaType.FixedMedia, BytesPerSector = 512, SectorsPerTrack = 63, TracksPerCylinder = 255, Capacity = image.Size
            });
            // The layout delegate runs on each call, so writes to the image are reflected; each
            // open gets its own reader.
            _win32.Setup(w => w.GetDiskLayoutInformationEx(name)).Returns(image.ReadLayout);
            _win32.Setup(w => w.OpenFileForRead(name, It.IsAny<bool>())).Returns(() => new ImageReader(image.Path));
        }

        /// <summary>
        /// Extents are registered under both the GUID name and the device path with a trailing
        /// backslash, so a volume can be looked up either way.
        /// </summary>
        private void Volume(string letter, int device, uint disk, ulong start, ulong sectors, string mountPoint)
        {
            string name = GuidName(letter);
            string deviceName = @"\\?\GLOBALROOT\Device\HarddiskVolume" + device;
            IVolumeDiskExtents extents = new VolumeDiskExtents(new List<IDiskExtent> { new DiskExtent { DiskNumber = disk, StartingOffset = start * 512, ExtentLength = sectors * 512 } });
            _win32.Setup(w => w.GetVolumeDiskExtents(name)).Returns(extents);
            _win32.Setup(w => w.GetVolumeDiskExtents(deviceName + @"\")).Returns(extents);
            _win32.Setup(w => w.GetVolumeGeneralInformation(name)).Returns(new VolumeGeneralInfo { Label = letter, FileSystemName = "NTFS" });
            _win32.Setup(w => w.GetVolumeType(name)).Returns(DriveType.DRIVE_FIXED);
            _win32.Setup(w => w.GetVolumeDeviceName(name)).Returns(deviceName);
            // A missing mount point is returned as an empty string.
            _win32.Setup(w => w.GetVolumeMountPoint(It.Is<VolumeName>(v => v.GuidName == name))).Returns(mountPoint ?? string.Empty);
            _win32.Setup(w => w.GetVolumeMountPoints(It.Is<VolumeName>(v => v.GuidName == name))).Returns(new[] { mountPoint });
            var handle = Mock.Of<IFileHandle>();
            _win32.Setup(w => w.OpenVolume(It.Is<VolumeName>(v => v.GuidName == name))).Returns(handle);
            // The cluster count is the volume size in 4096-byte clusters: 16384 sectors give 2048
            // clusters for C:.
            _win32.Setup(w => w.GetNtfsVolumeData(handle)).Returns(new NtfsVolumeDataBuffer { BytesPerCluster = 4096, TotalClusters = (long)(sectors * 512 / 4096), FreeClusters = 100 });
            _win32.Setup(w => w.GetPartitionSize(handle)).Returns(sectors * 512);
        }
    }
}
