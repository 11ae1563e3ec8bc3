/*
 * Test helpers for storage code: temporary disk image files with real partition tables, a reader
 * that serves those files through INativeIOReader, and builders for a VDS object graph with a
 * matching IWin32 mock. DiskImage is used in a fixed order. The constructor sizes a zero-filled
 * file, Mbr (with Logicals) or Gpt writes the tables sector by sector, ReadLayout parses them back
 * into DiskLayoutInfo, and Dispose deletes the file. Both classes open the path with
 * FileShare.ReadWrite, so DiskImage can still write to a file an ImageReader holds open.
 * VdsMachine names each volume after its drive letter so that its IWin32 mock can derive a volume
 * GUID name from it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Storage.Vds;
using Microsoft.Storage.Vds.Advanced;
using Moq;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Storage;
using Replay.Common.Contracts.Win32Api;
using Replay.Common.Contracts.Win32Api.NativeTypes;
using Xunit;
using Disk = Microsoft.Storage.Vds.Disk;
using PartitionStyle = Microsoft.Storage.Vds.PartitionStyle;
using PartitionType = Replay.Common.Contracts.Win32Api.NativeTypes.PartitionType;

namespace Replay.Common.Implementation.Tests.Storage
{
    /// <summary>Tests that fill the VDS stand-in or replace the DOS device list run one at a time.</summary>
    [CollectionDefinition("Storage host")]
    public class StorageHostCollection
    {
    }

    /// <summary>
    /// Disk images in temp files: MBR (with an extended partition's EBR chain) and GPT tables
    /// written as the disk holds them, and read back into the layout Windows reports for them.
    /// </summary>
    internal sealed class DiskImage : IDisposable
    {
        public const ulong MiB = 1024 * 1024;

        public DiskImage(ulong size)
        {
            // A new GUID in each name keeps images from different tests apart in the temp
            // directory.
            Path = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "disk-" + Guid.NewGuid().ToString("N") + ".img");
            using (var stream = File.Create(Path))
            {
                // Setting the length gives a file of the requested size whose unwritten bytes read
                // as zero, which ReadLayout treats as empty entries.
                stream.SetLength((long)size);
            }
        }

        public string Path { get; }

        /// <summary>
        /// Taken from the file each time, so it follows any later change in length.
        /// </summary>
        public ulong Size => (ulong)new FileInfo(Path).Length;

        /// <summary>Primary entries as (type, start sector, sectors, active).</summary>
        public DiskImage Mbr(uint signature, params (byte Type, uint Start, uint Length, bool Boot)[] entries)
        {
            // The disk signature goes at byte 440 and entries fill the table slots in order, so
            // the table holds up to four entries; the whole sector is rewritten, replacing
            // whatever was there.
            var sector = new byte[512];
            BitConverter.GetBytes(signature).CopyTo(sector, 440);
            for (int i = 0; i < entries.Length; i++)
            {
                Entry(sector, i, entries[i].Type, entries[i].Start, entries[i].Length, entries[i].Boot);
            }

            return Write(0, sector);
        }

        /// <summary>The EBR chain of the extended partition at extStart: (EBR sector, data sector, sectors) per logical.</summary>
        public DiskImage Logicals(uint extStart, params (uint Ebr, uint Data, uint Length)[] logicals)
        {
            for (int i = 0; i < logicals.Length; i++)
            {
                var sector = new byte[512];
                var l = logicals[i];
                // Each EBR's first entry is relative to that EBR (Data - Ebr), while the link is
                // relative to the extended start. With extStart 2048 and logicals (2048, 4096,
                // 2048) and (6144, 8192, 2048), the first EBR gets start 2048, length 2048, and a
                // link with start 4096 and length 4096, covering the next EBR through its data.
                Entry(sector, 0, 0x07, l.Data - l.Ebr, l.Length, false);
                // The last EBR gets no link entry, which is what ends the chain when ReadLayout
                // walks it.
                if (i + 1 < logicals.Length)
                {
                    var n = logicals[i + 1];
                    Entry(sector, 1, 0x05, n.Ebr - extStart, n.Data + n.Length - n.Ebr, false);
                }

                Write(l.Ebr, sector);
            }

            return this;
        }

        /// <summary>A protective MBR and a GPT with entries (type, first sector, last sector).</summary>
        public DiskImage Gpt(Guid diskId, params (Guid Type, ulong First, ulong Last)[] entries)
        {
            // The protective entry runs from sector 1 over the rest of the disk, capped at
            // uint.MaxValue sectors because MBR fields are 32-bit.
            ulong sectors = Size / 512;
            Mbr(0, (0xEE, 1, (uint)Math.Min(sectors - 1, uint.MaxValue), false));
            var header = new byte[512];
            Encoding.ASCII.GetBytes("EFI PART").CopyTo(header, 0);
            // Header fields: first usable sector 34, last usable sector sectors - 34, the disk
            // GUID, the table at sector 2, and 128 entries of 128 bytes; that table fills sectors
            // 2 through 33, hence 34.
            BitConverter.GetBytes(34UL).CopyTo(header, 40);
            BitConverter.GetBytes(sectors - 34).CopyTo(header, 48);
            diskId.ToByteArray().CopyTo(header, 56);
            BitConverter.GetBytes(2UL).CopyTo(header, 72);
            BitConverter.GetBytes(128U).CopyTo(header, 80);
            BitConverter.GetBytes(128U).CopyTo(header, 84);
            Write(1, header);
            // Entries take consecutive slots, each with a new random partition GUID; First and
            // Last are inclusive sector numbers.
            var table = new byte[128 * 128];
            for (int i = 0; i < entries.Length; i++)
            {
                entries[i].Type.ToByteArray().CopyTo(table, i * 128);
                Guid.NewGuid().ToByteArray().CopyTo(table, i * 128 + 16);
                BitConverter.GetBytes(entries[i].First).CopyTo(table, i * 128 + 32);
                BitConverter.GetBytes(entries[i].Last).CopyTo(table, i * 128 + 40);
            }

            return Write(2, table);
        }

        public DiskImage Write(ulong sector, byte[] data)
        {
            using (var stream = new FileStream(Path, FileMode.Open, FileAccess.Write, FileShare.ReadWrite))
            {
                // Positions are whole 512-byte sectors, and returning this lets the builder calls
                // chain.
                stream.Position = (long)(sector * 512);
                stream.Write(data, 0, data.Length);
            }

            return this;
        }

        /// <summary>
        /// The layout as IOCTL_DISK_GET_DRIVE_LAYOUT_EX gives it: primaries, the extended container
        /// (number 0), each logical and, after it, the link to the next EBR (type 05, number 0).
        /// </summary>
        public DiskLayoutInfo ReadLayout()
        {
            byte[] mbr = Read(0, 1);
            // Byte 450 is the type of the first MBR entry (446 + 4); 0xEE there marks the
            // protective MBR that Gpt writes.
            if (mbr[450] == 0xEE)
            {
                byte[] header = Read(1, 1);
                // Usable length counts both end sectors: a 64 MiB image of 131072 sectors spans 34
                // through 131038, which is 131005 sectors.
                var gpt = new DiskLayoutInfoGpt
                {
                    DiskId = new Guid(header.Skip(56).Take(16).ToArray()),
                    StartingUsableOffset = BitConverter.ToUInt64(header, 40) * 512,
                    UsableLength = (BitConverter.ToUInt64(header, 48) - BitConverter.ToUInt64(header, 40) + 1) * 512
                };
                // The table is read from the sector the header names; 32 sectors hold 128 entries
                // of 128 bytes.
                byte[] table = Read(BitConverter.ToUInt64(header, 72), 32);
                for (int i = 0; i < 128; i++)
                {
                    var type = new Guid(table.Skip(i * 128).Take(16).ToArray());
                    // Slots whose type is Guid.Empty are skipped, but numbers follow the slot
                    // index, so the third slot is partition 3 even when the first two are unused.
                    if (type == Guid.Empty)
                    {
                        continue;
                    }

                    ulong first = BitConverter.ToUInt64(table, i * 128 + 32);
                    // The last sector is inclusive: an entry from 2048 to 4095 gives offset
                    // 1048576 and length (4095 - 2048 + 1) * 512 = 1048576.
                    gpt.Partitions.Add(new PartitionInfoGpt
                    {
                        PartitionType = type,
                        PartitionId = new Guid(table.Skip(i * 128 + 16).Take(16).ToArray()),
                        StartingOffset = first * 512,
                        PartitionLength = (BitConverter.ToUInt64(table, i * 128 + 40) - first + 1) * 512,
                        PartitionNumber = (uint)i + 1
                    });
                }

                return gpt;
            }

            var layout = new DiskLayoutInfoMbr { Signature = BitConverter.ToUInt32(mbr, 440) };
            // One counter serves primaries and logicals and only advances on non-extended entries:
            // a primary in slot 0 and an extended partition in slot 1 give 1 for the primary, 0
            // for the container, then 2, 3 and on for the logicals.
            uint number = 0;
            for (int i = 0; i < 4; i++)
            {
                var entry = ReadEntry(mbr, i, 0, ref number);
                if (entry != null && IsExtended(entry))
                {
                    layout.Partitions.Add(entry);
                    // The container entry was read with base 0, so its offset gives the absolute
                    // sector of the first EBR, which also serves as the base for every link entry.
                    uint extStart = (uint)(entry.StartingOffset / 512);
                    for (uint ebr = extStart; ;)
                    {
                        byte[] record = Read(ebr, 1);
                        // Each logical's entry is relative to its own EBR, as Logicals writes it;
                        // the link's offset is the next EBR's absolute sector.
                        layout.Partitions.Add(ReadEntry(record, 0, ebr, ref number));
                        var link = ReadEntry(record, 1, extStart, ref number);
                        // An empty second slot ends the chain.
                        if (link == null)
                        {
                            break;
                        }

                        layout.Partitions.Add(link);
                        ebr = (uint)(link.StartingOffset / 512);
                    }
                }
                else if (entry != null)
                {
                    layout.Partitions.Add(entry);
                }
            }

            return layout;
        }

        public void Dispose()
        {
            File.Delete(Path);
        }

        /// <summary>
        /// Both extended type values count, so either kind of container is walked for logicals and
        /// numbered 0.
        /// </summary>
        private static bool IsExtended(PartitionInfoMbr entry) => entry.PartitionType == PartitionType.Extended || entry.PartitionType == PartitionType.ExtendedX13;

        private static PartitionInfoMbr ReadEntry(byte[] sector, int index, uint baseSector, ref uint number)
        {
            int at = 446 + index * 16;
            // A zero type byte is an empty slot; it yields null without using up a partition
            // number.
            if (sector[at + 4] == 0)
            {
                return null;
            }

            // Start is baseSector plus the stored relative sector, times 512; with base 2048 and a
            // stored 2048 the offset is 2097152.
            var entry = new PartitionInfoMbr
            {
                BootIndicator = sector[at] == 0x80,
                PartitionType = (PartitionType)sector[at + 4],
                StartingOffset = (baseSector + (ulong)BitConverter.ToUInt32(sector, at + 8)) * 512,
                PartitionLength = BitConverter.ToUInt32(sector, at + 12) * 512UL
            };
            entry.PartitionNumber = IsExtended(entry) ? 0 : ++number;
            return entry;
        }

        private static void Entry(byte[] sector, int index, byte type, uint start, uint length, bool boot)
        {
            int at = 446 + index * 16;
            sector[at] = (byte)(boot ? 0x80 : 0);
            sector[at + 4] = type;
            BitConverter.GetBytes(start).CopyTo(sector, at + 8);
            BitConverter.GetBytes(length).CopyTo(sector, at + 12);
            // Writing any entry also sets the 55 AA signature at the end of the sector, so every
            // sector built here carries a boot signature.
            sector[510] = 0x55;
            sector[511] = 0xAA;
        }

        private byte[] Read(ulong sector, int count)
        {
            // Bytes past the end of the file stay zero in the returned array.
            var data = new byte[count * 512];
            using (var stream = new FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                stream.Position = (long)(sector * 512);
                stream.Read(data, 0, data.Length);
            }

            return data;
        }
    }

    /// <summary>Reads a disk or volume image file, with the bad clusters it is told of.</summary>
    internal sealed class ImageReader : INativeIOReader
    {
        /// <summary>
        /// Shared by all reads; each StartRead seeks and reads under a lock on it.
        /// </summary>
        private readonly FileStream _stream;
        private readonly ClusterExtent[] _badClusters;

        /// <summary>
        /// Reads are shifted by offset, so passing a partition's start in bytes reads that
        /// partition of a disk image as a volume.
        /// </summary>
        public ImageReader(string path, ulong offset = 0, params ClusterExtent[] badClusters)
        {
            _stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            Offset = offset;
            _badClusters = badClusters;
            FileHandle = Mock.Of<IFileHandle>(h => h.Name == path);
        }

        public ulong Offset { get; }

        public IFileHandle FileHandle { get; }

        public Task<NativeIOOp> StartRead(IBuffer<byte> buffer, uint offsetInBuffer, ulong readOffset, ulong length, object state = null)
        {
            // Without the lock, a concurrent read could move Position between the seek and the
            // read.
            lock (_stream)
            {
                _stream.Position = (long)(Offset + readOffset);
                // Data lands at the buffer's own starting offset plus offsetInBuffer within its
                // backing Block.
                int read = _stream.Read(buffer.Block, (int)(buffer.StartingOffset + offsetInBuffer), (int)length);
                // Completes synchronously; Length is the byte count actually read, which falls
                // short at the end of the file.
                return Task.FromResult(new NativeIOOp { Buffer = buffer, Offset = readOffset, Length = (ulong)read });
            }
        }

        /// <summary>
        /// Returns the extents handed to the constructor as they are; GetExtents reports none.
        /// </summary>
        public IEnumerable<ClusterExtent> GetBadClusters() => _badClusters;

        public IEnumerable<ClusterExtent> GetExtents() => new ClusterExtent[0];

        public void Dispose() => _stream.Dispose();
    }

    /// <summary>A machine for the VDS stand-in: one basic provider and pack; volumes lie on whole partitions.</summary>
    internal static class VdsMachine
    {
        public const ulong MiB = DiskImage.MiB;

        /// <summary>
        /// The pack comes back through the out parameter so the test can add disks and volumes to
        /// it.
        /// </summary>
        public static Service Create(out Pack pack)
        {
            var service = new Service();
            var provider = new SoftwareProvider { Name = "Microsoft Virtual Disk Service Basic Provider" };
            service.Add(provider);
            pack = new Pack { Name = "Basic Pack" };
            provider.Add(pack);
            return service;
        }

        public static AdvancedDisk Disk(Pack pack, int number, PartitionStyle style, ulong size = 64 * MiB)
        {
            // Name and signature both derive from number: disk 2 is \\?\PhysicalDrive2 with
            // signature 0x1002. A null pack leaves the disk outside any pack.
            var disk = new AdvancedDisk { Name = @"\\?\PhysicalDrive" + number, Size = size, PartitionStyle = style, Signature = 0x1000u + (uint)number };
            pack?.Add(disk);
            return disk;
        }

        public static Microsoft.Storage.Vds.Volume Volume(Pack pack, Disk disk, Partition partition, char letter, string label, VolumeFlags flags = VolumeFlags.None)
        {
            // The partition joins the disk before the volume is built, so the plex extent below
            // refers to a partition the disk holds.
            disk.Add(partition);
            // Allocation units assume 4096-byte units with half of them free: a 64 MiB partition
            // gives 16384 units, 8192 of them available.
            var volume = new Microsoft.Storage.Vds.Volume
            {
                Name = @"\\?\GLOBALROOT\Device\HarddiskVolume" + letter,
                Label = label,
                DriveLetter = letter,
                Flags = flags,
                TotalAllocationUnits = partition.Size / 4096,
                AvailableAllocationUnits = partition.Size / 8192
            };
            // A space stands for no drive letter, and then no access path is added.
            if (letter != ' ')
            {
                volume.AddAccessPath(letter + @":\");
            }

            // A single plex extent covers exactly the partition on its disk.
            volume.AddPlex(new DiskExtent { DiskId = disk.Id, Offset = partition.Offset, Size = partition.Size });
            pack.Add(volume);
            return volume;
        }

        /// <summary>A Win32 fake for the VDS path: volume GUID names from device names, NTFS serials.</summary>
        public static Mock<IWin32> Win32()
        {
            var win32 = new Mock<IWin32>();
            // The volume GUID name is built from the last character of the device name, so a
            // volume built by Volume for letter E resolves to \\?\Volume{E}\.
            win32.Setup(w => w.GetVolumeNameForVolumeMountPoint(It.IsAny<string>()))
                .Returns((string device) => new VolumeName(@"\\?\Volume{" + device.Last() + @"}\"));
            win32.Setup(w => w.OpenVolumeReadOnly(It.IsAny<VolumeName>())).Returns(Mock.Of<IFileHandle>());
            // Every opened volume reports NTFS data with the same serial number, 0x1234.
            win32.Setup(w => w.GetNtfsVolumeData(It.IsAny<IFileHandle>())).Returns(new NtfsVolumeDataBuffer { VolumeSerialNumber = 0x1234 });
            return win32;
        }
    }
}
