/*
 * Checks that the file-system type, volume serial number and sectors per cluster are read from the
 * boot sector at the start of a partition. One test builds in-memory disks whose single partition
 * holds a hand-written boot sector. The other formats an image with the Linux mkfs tools through
 * /bin/sh, copies it into the partition of a raw disk file and detects its type.
 */
using System;
using System.IO;
using DiscUtils;
using DiscUtils.Partitions;
using DiscUtils.Streams;
using Replay.Common.Contracts.Storage;
using Replay.Common.Implementation.Virtualization.DiscUtilsExtensions;
using Xunit;

namespace Replay.Common.Implementation.Tests.Virtualization
{
    public class BootSectorFactsTests
    {
        [Fact]
        public void FactsComeFromTheBootSectorOfEachFileSystem()
        {
            // NTFS fields: the OEM id is at offset 3, sectors per cluster at 13, and the 64-bit
            // serial number at 0x48.
            var ntfs = Volume(s =>
            {
                Text(s, 3, "NTFS    ");
                s[13] = 8;
                BitConverter.GetBytes(0x1122334455667788ul).CopyTo(s, 0x48);
            });
            // The FAT32 sector carries no OEM text, so its type is passed to the detectors
            // explicitly; sectors per cluster is at 13 and a 32-bit serial at 67.
            var fat32 = Volume(s =>
            {
                s[13] = 16;
                BitConverter.GetBytes(0xCAFEF00Du).CopyTo(s, 67);
            });
            // 8 sectors of 512 bytes per cluster (shifts 3 and 9), one FAT, 2048 sectors.
            var exFat = Volume(s =>
            {
                Text(s, 3, "EXFAT   ");
                // The volume length of 2048 sectors is at offset 72.
                BitConverter.GetBytes(2048ul).CopyTo(s, 72);
                BitConverter.GetBytes(0xE0F0A0B0u).CopyTo(s, 100);
                // BytesPerSectorShift 9 gives 2^9 = 512 bytes per sector.
                s[108] = 9;
                // SectorsPerClusterShift 3 gives 2^3 = 8 sectors per cluster, the value asserted
                // below.
                s[109] = 3;
                s[110] = 1;
            });

            Assert.Equal(FileSystemType.ExFat, FileSystemTypeDetector.Detect(exFat));
            Assert.Equal("exFAT", FileSystemTypeDetector.GetFileSystemInfo(exFat).Name);

            // The 32-bit NTFS serial is the low half of the 64-bit field, so 0x1122334455667788
            // gives 0x55667788.
            Assert.Equal(0x55667788u, VolumeSerialNumberDetector.Detect(ntfs, FileSystemType.Ntfs));
            Assert.Equal(0x1122334455667788ul, VolumeSerialNumberDetector.DetectLong(ntfs, FileSystemType.Ntfs));
            Assert.Equal(0xCAFEF00Du, VolumeSerialNumberDetector.Detect(fat32, FileSystemType.Fat32));
            // exFAT has only a 32-bit serial, so the long form below widens the same value.
            Assert.Equal(0xE0F0A0B0u, VolumeSerialNumberDetector.Detect(exFat, FileSystemType.ExFat));
            Assert.Equal(0xE0F0A0B0ul, VolumeSerialNumberDetector.DetectLong(exFat, FileSystemType.ExFat));
            Assert.Equal(0x55667788u, VolumeSerialNumberDetector.GetSerialNumber(0x1122334455667788));

            Assert.Equal(8u, VolumeSectorsPerClusterDetector.Detect(ntfs, FileSystemType.Ntfs));
            Assert.Equal(16u, VolumeSectorsPerClusterDetector.Detect(fat32, FileSystemType.Fat32));
            Assert.Equal(8u, VolumeSectorsPerClusterDetector.Detect(exFat, FileSystemType.ExFat));
            // NTFS writes 2^n sectors per cluster above 128 as -n.
            Assert.Equal(4096u, VolumeSectorsPerClusterDetector.Detect(Volume(s => s[13] = 0xF4), FileSystemType.Ntfs));
        }

        /// <summary>
        /// DiscUtils names every FAT "FAT", whichever its width.
        /// </summary>
        [Theory]
        [InlineData("mkfs.fat -F 12", 8, FileSystemType.Fat)]
        [InlineData("mkfs.fat -F 16", 20, FileSystemType.Fat)]
        [InlineData("mkfs.fat -F 32", 40, FileSystemType.Fat)]
        [InlineData("mkntfs -F -Q", 8, FileSystemType.Ntfs)]
        public void DetectsVolumesTheLinuxToolsFormat(string format, int megabytes, FileSystemType expected)
        {
            var image = Path.GetTempFileName();
            var diskImage = Path.GetTempFileName();
            try
            {
                using (var file = File.OpenWrite(image))
                {
                    // Setting the length sizes the image without writing data, and mkfs formats
                    // the whole file.
                    file.SetLength(megabytes * 1024L * 1024);
                }

                // The sbin directories are appended to PATH because the mkfs tools usually live
                // there. The image path ends the command.
                var tool = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("/bin/sh", "-c \"PATH=$PATH:/sbin:/usr/sbin " + format + " " + image + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
                // Standard output is drained before waiting so that a full pipe cannot stall the
                // tool.
                tool.StandardOutput.ReadToEnd();
                // WaitForExit returns false if the tool is still running after 60 seconds.
                Assert.True(tool.WaitForExit(60000));
                Assert.Equal(0, tool.ExitCode);

                // The volume goes into the one partition of a disk, as a volume is found.
                using (var disk = DiscUtils.Raw.Disk.Initialize(File.Create(diskImage), Ownership.Dispose, (megabytes + 2) * 1024L * 1024))
                {
                    // Every image, FAT included, goes into a partition typed NTFS, so the expected
                    // type has to come from the boot sector and not from the partition type.
                    BiosPartitionTable.Initialize(disk, WellKnownPartitionType.WindowsNtfs);
                    // The single volume spans the partition of a disk 2 MiB larger than the image,
                    // so the whole image fits.
                    var volume = new VolumeManager(disk).GetPhysicalVolumes()[0];
                    using (var source = File.OpenRead(image))
                    using (var target = volume.Open())
                    {
                        source.CopyTo(target);
                    }

                    Assert.Equal(expected, FileSystemTypeDetector.Detect(volume));
                }
            }
            finally
            {
                File.Delete(image);
                File.Delete(diskImage);
            }
        }

        /// <summary>The one partition of a 2 MiB disk in memory, with the boot sector written.</summary>
        private static VolumeInfo Volume(Action<byte[]> bootSector)
        {
            var disk = DiscUtils.Raw.Disk.Initialize(new MemoryStream(), Ownership.Dispose, 2 * 1024 * 1024);
            BiosPartitionTable.Initialize(disk, WellKnownPartitionType.WindowsNtfs);
            var volume = new VolumeManager(disk).GetPhysicalVolumes()[0];
            // Every byte the action does not set stays zero.
            var sector = new byte[512];
            bootSector(sector);
            using (var stream = volume.Open())
            {
                // The sector is written at the start of the partition, where the detectors read
                // the boot sector.
                stream.Write(sector, 0, sector.Length);
            }

            return volume;
        }

        private static void Text(byte[] sector, int offset, string text)
        {
            System.Text.Encoding.ASCII.GetBytes(text).CopyTo(sector, offset);
        }
    }
}
