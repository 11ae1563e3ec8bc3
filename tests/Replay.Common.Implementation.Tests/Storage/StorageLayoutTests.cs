/*
 * Checks three pieces of storage code against numbers worked out by hand. These are the
 * translators from LogicalToPhysicalTranslatorFactory that map volume clusters to disk sectors,
 * the GPT-to-MBR partition type converter with the VDS error helpers, and the marshalling of a
 * FAT32 boot sector into PackedBootSector and Fat32Metadata. Flat turns mapping lists into number
 * arrays so one assertion compares a whole result, and Read copies a struct out of a byte array.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using Moq;
using Replay.Common.Contracts.Lvm;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Storage;
using Replay.Common.Contracts.Win32Api.NativeTypes;
using Replay.Common.Implementation.Storage;
using Xunit;

namespace Replay.Common.Implementation.Tests.Storage
{
    public class StorageLayoutTests
    {
        [Fact]
        public void TranslatorsMapClusterRangesToDiskSectors()
        {
            // Both disks use 512-byte sectors and clusters are 4096 bytes, so one cluster is 8
            // sectors in every case below.
            var disks = new[] { Mock.Of<IDiskMetadata>(d => d.Number == 0 && d.BytesPerSector == 512), Mock.Of<IDiskMetadata>(d => d.Number == 1 && d.BytesPerSector == 512) };
            var one = new[] { new LogicalToPhysicalMapping { DiskNumber = 0, LogicalClusterLength = 1000, PhysicalSectorOffset = 2048 } };
            var simple = new LogicalToPhysicalTranslatorFactory(null).Create(null, disks, one, 4096);
            Assert.IsType<LogicalToPhysicalTranslatorSimple>(simple);
            // Skip(1) drops the disk number; cluster 10 maps to sector 2048 + 10 * 8 = 2128.
            Assert.Equal(new ulong[] { 10, 5, 2048 + 80 }, Flat(simple.TranslateLogicalRangeToPhysical(10, 5)).Skip(1));
            // Clusters 999 to 1008 run past the mapping's 1000 clusters.
            Assert.Throws<ArgumentException>(() => simple.TranslateLogicalRangeToPhysical(999, 10));

            // A volume spanning two disks: clusters 0-99 on disk 0, 100-299 on disk 1.
            var spanned = new[] { one[0], new LogicalToPhysicalMapping { DiskNumber = 1, LogicalClusterOffset = 100, LogicalClusterLength = 200, PhysicalSectorOffset = 64 } };
            // spanned holds the same object as one, so shortening it here makes disk 0's mapping
            // in spanned cover clusters 0 to 99.
            one[0].LogicalClusterLength = 100;
            var lvm = new LogicalToPhysicalTranslatorFactory(null).Create(null, disks, spanned, 4096);
            Assert.IsType<LogicalToPhysicalTranslatorLvm>(lvm);
            // Clusters 90 to 109 split at 100: 10 clusters from sector 2048 + 90 * 8 = 2768 on
            // disk 0, and 10 from sector 64 on disk 1, the start of that mapping.
            Assert.Equal(new ulong[] { 0, 90, 10, 2048 + 720, 1, 100, 10, 64 }, Flat(lvm.TranslateLogicalRangeToPhysical(90, 20)));

            // A Linux LV striped over two physical volumes in 64 KiB strides.
            var group = new PhysicalVolumeGroup { ExtentSize = 8192 };
            group.PhysicalVolumes.Add(new PhysicalVolume { Number = 0, PhysicalDiskNumber = 0, DeviceStart = 2048, PhysicalExtentStart = 2048 });
            group.PhysicalVolumes.Add(new PhysicalVolume { Number = 1, PhysicalDiskNumber = 1, DeviceStart = 2048, PhysicalExtentStart = 2048 });
            // A stripe size of 128 sectors is 16 clusters, so clusters 0-15 fall on stripe 0,
            // 16-31 on stripe 1, and 32-47 on stripe 0 again in its second row.
            var segment = new LogicalVolumeSegment { Type = LogicalVolumeSegmentType.Striped, StripeSize = 128 };
            segment.Stripes.Add(new LogicalVolumeSegmentStripe { PhysicalVolumeNumber = 0, StartExtent = 1 });
            // Stripe 0 starts one extent (8192 sectors) into its physical volume, stripe 1 at
            // extent 0.
            segment.Stripes.Add(new LogicalVolumeSegmentStripe { PhysicalVolumeNumber = 1, StartExtent = 0 });
            var logical = new LogicalVolume { WindowsGuidName = @"\\?\Volume{lv}\" };
            logical.Segments.Add(segment);
            group.LogicalVolumes.Add(logical);
            var agent = new AgentMetadataLinux { LvmMetadata = new LvmMetadata() };
            agent.LvmMetadata.VolumeGroups.Add(group);
            // The volume's name equals the logical volume's WindowsGuidName, and the agent
            // metadata is Linux LVM; with these the factory picks the striped translator.
            var volume = new Contracts.Metadata.Storage.Volume { Name = new VolumeName(@"\\?\Volume{lv}\"), AllocationUnitSize = 4096 };
            var striped = new LogicalToPhysicalTranslatorFactory(agent).Create(volume, disks, one, 4096);
            Assert.IsType<LogicalToPhysicalTranslatorLvmStripped>(striped);
            // The expected values work out as: cluster 16 opens stripe 1 at sector 4096 on disk 1
            // (DeviceStart 2048 plus PhysicalExtentStart 2048), and cluster 32 is stripe 0's
            // second row, at 4096 + 8192 + 128 on disk 0.
            Assert.Equal(new ulong[] { 1, 16, 16, 4096, 0, 32, 16, 4096 + 8192 + 128 }, Flat(striped.TranslateLogicalRangeToPhysical(16, 32)));
            // A range starting mid-stride that runs into the next stride maps its tail there too.
            Assert.Equal(new ulong[] { 0, 8, 8, 4096 + 8192 + 64, 1, 16, 16, 4096 }, Flat(striped.TranslateLogicalRangeToPhysical(8, 16)));
        }

        [Fact]
        public void GptTypesMapToMbrTypesAndVdsErrorsReadAsText()
        {
            // The flag, true only at index 6, turns BIOS boot into Fat32; without it BIOS boot
            // maps to Empty, as does the random GUID.
            Assert.Equal(
                new[] { PartitionType.Ntfs, PartitionType.PartitionSystem, PartitionType.PartitionNTFT, PartitionType.WindowsRecovery, PartitionType.Linux, PartitionType.Empty, PartitionType.Fat32, PartitionType.Empty },
                new[]
                {
                    GptPartitionType.PartitionBasicData, GptPartitionType.PartitionSystem, GptPartitionType.PartitionMsftReserved, GptPartitionType.PartitionRecovery,
                    GptPartitionType.PartitionLinuxFileSystemData, GptPartitionType.PartitionBiosBoot, GptPartitionType.PartitionBiosBoot, Guid.NewGuid()
                }.Select((type, i) => GptPartitionTypeConverter.ToMbrPartitionType(type, i == 6)).ToArray());

            // HRESULTs with the top bit set exceed int, so the unchecked cast keeps their bit
            // pattern.
            int deviceInUse = unchecked((int)VdsErrorCodes.VDS_E_DEVICE_IN_USE);
            Assert.Equal("VDS_E_NOT_SUPPORTED", VdsErrors.HresultToString(unchecked((int)0x80042400)));
            Assert.True(VdsErrors.IsVdsError(deviceInUse));
            Assert.False(VdsErrors.IsVdsError(5));
            // A plain code such as 5 is not a VDS error, and zero has no name.
            Assert.Null(VdsErrors.HresultToString(0));

            // The code comes from the inner COMException, and its name is appended to the outer
            // message in parentheses.
            var error = VdsErrors.CreateVdsException(new Microsoft.Storage.Vds.VdsException("Clean failed", new COMException("in use", deviceInUse)));
            Assert.Equal(deviceInUse, error.ErrorCode);
            Assert.Equal("Clean failed (VDS error: VDS_E_DEVICE_IN_USE)", error.Message);
            // With an empty message only the name remains; an exception that is not from VDS gets
            // ErrorCode 0.
            Assert.Equal("VDS_E_DEVICE_IN_USE", VdsErrors.CreateVdsException(string.Empty, deviceInUse, null).Message);
            Assert.Equal(0, VdsErrors.CreateVdsException(new InvalidOperationException("boom")).ErrorCode);
        }

        [Fact]
        public void Fat32BootSectorReadsIntoPackedBootSectorAndFat32Metadata()
        {
            var sector = new byte[512];
            // Fields sit at their FAT32 boot sector offsets: jump and OEM name, bytes per sector,
            // sectors per cluster, reserved sectors, FAT count, media, geometry, hidden and total
            // sectors, then the FAT32 fields from byte 36 on.
            new byte[] { 0xEB, 0x58, 0x90 }.CopyTo(sector, 0);
            Encoding.ASCII.GetBytes("MSDOS5.0").CopyTo(sector, 3);
            BitConverter.GetBytes((ushort)512).CopyTo(sector, 11);
            sector[13] = 8;
            BitConverter.GetBytes((ushort)32).CopyTo(sector, 14);
            sector[16] = 2;
            sector[21] = 0xF8;
            BitConverter.GetBytes((ushort)63).CopyTo(sector, 24);
            BitConverter.GetBytes((ushort)255).CopyTo(sector, 26);
            BitConverter.GetBytes(2048u).CopyTo(sector, 28);
            BitConverter.GetBytes(1048576u).CopyTo(sector, 32);
            BitConverter.GetBytes(1021u).CopyTo(sector, 36);
            BitConverter.GetBytes(2u).CopyTo(sector, 44);
            BitConverter.GetBytes((ushort)1).CopyTo(sector, 48);
            BitConverter.GetBytes((ushort)6).CopyTo(sector, 50);
            sector[64] = 0x80;

            var boot = Read<PackedBootSector>(sector, 0);
            // Fat32Metadata starts at byte 36, the same bytes the boot sector struct reads as
            // LargeSectorsPerFat, so both report 1021.
            var fat32 = Read<Fat32Metadata>(sector, 36);
            Assert.Equal("MSDOS5.0", Encoding.ASCII.GetString(boot.Oem));
            Assert.Equal(new object[] { (ushort)512, (byte)8, (ushort)32, (byte)2, (byte)0xF8, (ushort)63, (ushort)255, 2048u, 1048576u, 1021u },
                new object[] { boot.BytesPerSector, boot.SectorsPerCluster, boot.ReservedSectors, boot.Fats, boot.Media, boot.SectorsPerTrack, boot.Heads, boot.HiddenSectors, boot.LargeSectors, boot.LargeSectorsPerFat });
            // Reserved holds the 12 bytes between the backup boot sector field at 50 and the drive
            // number at 64.
            Assert.Equal(new object[] { 1021u, 2u, (ushort)1, (ushort)6, (byte)0x80, 12 },
                new object[] { fat32.Fat32Size, fat32.RootCluster, fat32.FsInfo, fat32.BkBootSector, fat32.DriveNumber, fat32.Reserved.Length });
        }

        private static ulong[] Flat(System.Collections.Generic.IEnumerable<LogicalToPhysicalMapping> mappings)
        {
            // Each mapping becomes four numbers: disk, logical cluster offset, cluster length and
            // physical sector.
            return mappings.SelectMany(m => new ulong[] { m.DiskNumber, m.LogicalClusterOffset, m.LogicalClusterLength, m.PhysicalSectorOffset }).ToArray();
        }

        private static T Read<T>(byte[] data, int offset)
        {
            // Pinning keeps the array in place while Marshal copies from its address; the handle
            // is freed in finally even when the copy throws.
            var pinned = GCHandle.Alloc(data, GCHandleType.Pinned);
            try
            {
                // offset counts bytes from the start of the array.
                return (T)Marshal.PtrToStructure(pinned.AddrOfPinnedObject() + offset, typeof(T));
            }
            finally
            {
                pinned.Free();
            }
        }
    }
}
