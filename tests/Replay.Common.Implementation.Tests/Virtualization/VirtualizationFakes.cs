/*
 * Supplies temp-file fakes for tests that copy a source machine to a virtual one. SourceMachine
 * writes the disk and volume images, then mocks disk and volume metadata whose cluster mapping
 * places the volume at a fixed sector. SourceDisk and SourceVolume turn those images into readers.
 * The static FileDisk, Read and Write helpers back an IVirtualDisk with a flat file, so a test can
 * check written bytes with Bytes. Every helper opens its file per call and completes its task
 * synchronously. Dispose deletes every file that NewFile created.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Moq;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Storage;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Win32Api;
using Replay.Common.Implementation.Virtualization;

namespace Replay.Common.Implementation.Tests.Virtualization
{
    /// <summary>
    /// A source disk (2 MiB, 512-byte sectors) holding one simple volume of 4 KiB clusters from
    /// sector 2048 on, with random content in temp files, and fakes over flat files.
    /// </summary>
    internal sealed class SourceMachine : IDisposable
    {
        public const ulong MiB = 1024 * 1024;
        /// <summary>
        /// 2048 sectors of 512 bytes is 1 MiB, so the volume fills the second half of the 2 MiB
        /// disk.
        /// </summary>
        public const ulong VolumeStartSector = 2048;
        /// <summary>
        /// Records every file NewFile creates so that Dispose can delete them; its count also seeds
        /// the random content.
        /// </summary>
        private readonly List<string> _files = new List<string>();

        public SourceMachine()
        {
            // First file, seed 0.
            DiskPath = NewFile(2 * MiB, true);
            // Second file, seed 1, so the volume image holds different bytes from the disk image
            // at sector 2048 and a test can tell which source was copied.
            VolumePath = NewFile(MiB, true);
            Name = new VolumeName(@"\\?\Volume{1}\", "C:");
            Disk = new Mock<IDiskMetadata>();
            Volume = new Mock<IVolumeMetadata>();
            Disk.SetupGet(d => d.Number).Returns(0u);
            Disk.SetupGet(d => d.Name).Returns("Disk 0");
            Disk.SetupGet(d => d.BytesPerSector).Returns(512UL);
            Disk.SetupGet(d => d.Capacity).Returns(2 * MiB);
            Disk.Setup(d => d.GetVolumes()).Returns(new[] { Volume.Object });
            Volume.SetupGet(v => v.Name).Returns(Name);
            Volume.SetupGet(v => v.DisplayName).Returns("C:");
            Volume.SetupGet(v => v.IsBoot).Returns(true);
            Volume.SetupGet(v => v.AllocationUnitSize).Returns(4096UL);
            Volume.SetupGet(v => v.RawPartitionTotalSize).Returns(MiB);
            Volume.SetupGet(v => v.Disks).Returns(new[] { Disk.Object });
            // With 4096-byte clusters and 512-byte sectors there are 8 sectors per cluster, so
            // logical cluster 3 maps to physical sector 2048 + 3 * 8 = 2072; every range comes
            // back as one mapping on disk 0.
            Volume.Setup(v => v.TranslateLogicalRangeToPhysical(It.IsAny<ulong>(), It.IsAny<ulong>()))
                .Returns((ulong offset, ulong length) => new List<LogicalToPhysicalMapping>
                {
                    new LogicalToPhysicalMapping { DiskNumber = 0, LogicalClusterOffset = offset, LogicalClusterLength = length, PhysicalSectorOffset = VolumeStartSector + offset * 8 }
                });
        }

        public string DiskPath { get; }
        public string VolumePath { get; }
        public VolumeName Name { get; }
        public Mock<IDiskMetadata> Disk { get; }
        public Mock<IVolumeMetadata> Volume { get; }

        /// <summary>
        /// The random seed is the number of files created so far, so content depends only on
        /// creation order and is the same on every run; without random the file is all zeros.
        /// </summary>
        public string NewFile(ulong size, bool random = false)
        {
            string path = Path.Combine(Path.GetTempPath(), "vm-" + Guid.NewGuid().ToString("N") + ".img");
            var data = new byte[size];
            if (random)
            {
                new Random(_files.Count).NextBytes(data);
            }

            File.WriteAllBytes(path, data);
            _files.Add(path);
            return path;
        }

        /// <summary>
        /// Each read is served from the disk image at the requested byte offset; the state argument
        /// is ignored.
        /// </summary>
        public IDisk SourceDisk()
        {
            var disk = new Mock<IDisk>();
            disk.Setup(d => d.StartRead(It.IsAny<IBuffer<byte>>(), It.IsAny<uint>(), It.IsAny<ulong>(), It.IsAny<ulong>(), It.IsAny<object>()))
                .Returns((IBuffer<byte> b, uint at, ulong offset, ulong length, object s) => Read(DiskPath, b, at, offset, length));
            return disk.Object;
        }

        /// <summary>
        /// A caller may pass another file to read the volume from instead of the default volume
        /// image.
        /// </summary>
        public IVolume SourceVolume(string path = null)
        {
            var volume = new Mock<IVolume>();
            volume.Setup(d => d.StartRead(It.IsAny<IBuffer<byte>>(), It.IsAny<uint>(), It.IsAny<ulong>(), It.IsAny<ulong>(), It.IsAny<object>()))
                .Returns((IBuffer<byte> b, uint at, ulong offset, ulong length, object s) => Read(path ?? VolumePath, b, at, offset, length));
            return volume.Object;
        }

        /// <summary>A virtual disk over a flat file; the target (data or metadata) is not told apart.</summary>
        public static Mock<IVirtualDisk> FileDisk(string path)
        {
            // Read and Write turn sectors into bytes with the size given in each call, so sector
            // 100 at 512 bytes becomes offset 51200. WriteStream replays each decoded write
            // command at its own byte offset.
            var disk = new Mock<IVirtualDisk>();
            disk.SetupGet(d => d.SectorSize).Returns(512UL);
            disk.SetupGet(d => d.HasSnapshot).Returns(true);
            disk.SetupGet(d => d.SnapshotFileName).Returns(path);
            disk.Setup(d => d.Read(It.IsAny<VirtualDiskTarget>(), It.IsAny<ulong>(), It.IsAny<ulong>(), It.IsAny<ulong>(), It.IsAny<IBuffer<byte>>()))
                .Callback((VirtualDiskTarget t, ulong sector, ulong count, ulong size, IBuffer<byte> b) => Read(path, b, 0, sector * size, count * size).Wait());
            disk.Setup(d => d.Write(It.IsAny<VirtualDiskTarget>(), It.IsAny<ulong>(), It.IsAny<ulong>(), It.IsAny<ulong>(), It.IsAny<IBuffer<byte>>()))
                .Callback((VirtualDiskTarget t, ulong sector, ulong count, ulong size, IBuffer<byte> b) => Write(path, b, sector * size, count * size));
            disk.Setup(d => d.WriteStream(It.IsAny<VirtualDiskTarget>(), It.IsAny<MemoryStream>()))
                .Callback((VirtualDiskTarget t, MemoryStream s) => DiskDataAccumulator.ForEachWriteCommand(s, c => Write(path, c.Buffer, c.ByteOffset, c.ByteLength), true));
            return disk;
        }

        /// <summary>
        /// Reads into the buffer at StartingOffset + at. The returned Length is the byte count
        /// actually read, which falls short of the request near the end of the file; the task is
        /// already complete when returned.
        /// </summary>
        public static Task<NativeIOOp> Read(string path, IBuffer<byte> buffer, uint at, ulong offset, ulong length)
        {
            using (var file = File.OpenRead(path))
            {
                file.Position = (long)offset;
                int read = file.Read(buffer.Block, (int)(buffer.StartingOffset + at), (int)length);
                return Task.FromResult(new NativeIOOp { Buffer = buffer, Offset = offset, Length = (ulong)read });
            }
        }

        /// <summary>
        /// Writes from the buffer's StartingOffset with no extra skip, and needs the file to exist
        /// already because of FileMode.Open.
        /// </summary>
        public static void Write(string path, IBuffer<byte> buffer, ulong offset, ulong length)
        {
            using (var file = new FileStream(path, FileMode.Open, FileAccess.Write))
            {
                file.Position = (long)offset;
                file.Write(buffer.Block, (int)buffer.StartingOffset, (int)length);
            }
        }

        /// <summary>
        /// Loads the whole file and slices it; offsets and lengths are cast to int, which is enough
        /// for these small images.
        /// </summary>
        public static byte[] Bytes(string path, ulong offset, ulong length)
        {
            return File.ReadAllBytes(path).Skip((int)offset).Take((int)length).ToArray();
        }

        /// <summary>
        /// Deletes every file made by NewFile; Mock objects need no cleanup.
        /// </summary>
        public void Dispose()
        {
            _files.ForEach(File.Delete);
        }
    }
}
