/*
 * Exercises the copy pipeline that moves data from a source machine to virtual disks. DiskReader
 * and VolumeReader turn bitmaps of used sectors or blocks into DiskWriteCommands on a shared
 * BlockingCollection. VirtualDiskWriter drains that queue into the disk mapped to each command's
 * disk number and finishes once the queue is marked complete and drained. Results are checked byte
 * for byte against the files behind the file-backed disks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Moq;
using Replay.Common.Containers.Implementation.Buffers;
using Replay.Common.Containers.Implementation.Collections;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Implementation.Virtualization;
using Xunit;

namespace Replay.Common.Implementation.Tests.Virtualization
{
    public class CopyPipelineTests
    {
        [Fact]
        public void CopiesDiskSectorsAndVolumeBlocksToTheVirtualDisk()
        {
            using (var source = new SourceMachine())
            using (var allocator = new AdHocBufferAllocator<byte>(64 * 1024, 0, 8))
            {
                // The 2 MiB target holds the disk area in its first MiB and the volume from 1 MiB
                // on, as the expected bytes below show.
                string target = source.NewFile(2 * SourceMachine.MiB);
                var sectors = new SparseBitmap(4096);
                // Sectors 0 to 33 of the disk are copied.
                sectors.SetRange(0, 34, true);
                var blocks = new SparseBitmap(128);
                // Volume blocks 1 to 9 and 100 are copied, ten blocks of 8192 bytes.
                blocks.SetRange(1, 9, true);
                blocks.SetRange(100, 1, true);
                // A bound of 4 makes the readers wait whenever the writer falls behind.
                var queue = new BlockingCollection<DiskWriteCommand>(4);
                ulong total = 0, fromVolume = 0;

                Task writer = new VirtualDiskWriter().StartWriting(new Dictionary<uint, IVirtualDisk> { { 0, SourceMachine.FileDisk(target).Object } },
                    VirtualDiskTarget.Data, CancellationToken.None, queue, (volume, bytes) =>
                    {
                        total += bytes;
                        // Only the bytes of commands tagged with the source volume's name count as
                        // volume bytes.
                        fromVolume += volume == source.Name ? bytes : 0;
                    });
                // Waiting here queues every disk command before any volume command.
                new DiskReader().StartReading(allocator, source.SourceDisk(), source.Disk.Object, sectors, 16, CancellationToken.None, queue).Wait();
                // 8 blocks a read less one cluster pair of headroom: blocks 1-9 are read as 1-7 and 8-9.
                new VolumeReader().StartReading(allocator, source.SourceVolume(), source.Volume.Object, blocks, 8, CancellationToken.None, queue).Wait();
                // Without CompleteAdding the writer would keep waiting for more commands and never
                // finish.
                queue.CompleteAdding();
                writer.Wait();

                // 34 sectors of 512 bytes (17408) plus 10 blocks of 8192 bytes (81920) make 99328.
                Assert.Equal(34 * 512 + 10 * 8192UL, total);
                Assert.Equal(10 * 8192UL, fromVolume);
                var expected = new byte[2 * SourceMachine.MiB];
                Array.Copy(File.ReadAllBytes(source.DiskPath), expected, 34 * 512);
                byte[] volumeBytes = File.ReadAllBytes(source.VolumePath);
                Array.Copy(volumeBytes, 8192, expected, (int)SourceMachine.MiB + 8192, 9 * 8192);
                Array.Copy(volumeBytes, 100 * 8192, expected, (int)SourceMachine.MiB + 100 * 8192, 8192);
                // Bytes that no bitmap selected stay zero in the target.
                Assert.True(expected.SequenceEqual(File.ReadAllBytes(target)));
            }
        }

        [Fact]
        public void WriterFlushesEachDiskBeforeSwitchingAndReportsAFailedWrite()
        {
            using (var source = new SourceMachine())
            {
                string first = source.NewFile(4096), second = source.NewFile(4096);
                Mock<IVirtualDisk> disk0 = SourceMachine.FileDisk(first), disk1 = SourceMachine.FileDisk(second);
                var queue = new BlockingCollection<DiskWriteCommand>();
                // Commands go to disk 0, then disk 1, then disk 0 again, each at its own 512-byte
                // sector.
                foreach (var (disk, offset, fill) in new[] { (0u, 0UL, (byte)1), (1u, 512UL, (byte)2), (0u, 1024UL, (byte)3) })
                {
                    // Each buffer holds 1024 bytes but ByteLength is 512, so only one sector is
                    // written and the sector after it stays zero.
                    queue.Add(new DiskWriteCommand { DiskNumber = disk, ByteOffset = offset, ByteLength = 512, Buffer = new AdHocBuffer<byte>(Enumerable.Repeat(fill, 1024).ToArray()) });
                }

                // The queue is completed before the writer starts, so the writer drains the three
                // commands and ends.
                queue.CompleteAdding();
                new VirtualDiskWriter().StartWriting(new Dictionary<uint, IVirtualDisk> { { 0, disk0.Object }, { 1, disk1.Object } },
                    VirtualDiskTarget.Data, CancellationToken.None, queue, null).Wait();

                Assert.Equal(new byte[] { 1, 0, 3, 0 }, Enumerable.Range(0, 4).Select(i => File.ReadAllBytes(first)[i * 512]));
                Assert.Equal(new byte[] { 0, 2, 0, 0 }, Enumerable.Range(0, 4).Select(i => File.ReadAllBytes(second)[i * 512]));
                // Switching disks closes the open batch, so each of disk 0's two separate runs
                // gets one BeginBatch and one EndBatch.
                disk0.Verify(d => d.BeginBatch(VirtualDiskTarget.Data), Times.Exactly(2));
                disk0.Verify(d => d.EndBatch(), Times.Exactly(2));

                // Without a callback to replace the disks the first failure is final: reported, and the writer faults.
                var failing = new Mock<IVirtualDisk>();
                failing.Setup(d => d.WriteStream(VirtualDiskTarget.Metadata, It.IsAny<MemoryStream>())).Throws(new IOException("gone"));
                queue = new BlockingCollection<DiskWriteCommand>();
                // FromVolume is carried into the failure report.
                queue.Add(new DiskWriteCommand { DiskNumber = 3, ByteLength = 512, Buffer = new AdHocBuffer<byte>(new byte[512]), FromVolume = source.Name });
                queue.CompleteAdding();
                var failures = new List<Tuple<uint, VolumeName, Exception>>();
                Task writer = new VirtualDiskWriter().StartWriting(new Dictionary<uint, IVirtualDisk> { { 3, failing.Object } }, VirtualDiskTarget.Metadata,
                    CancellationToken.None, queue, null, null, (disk, volume, error) => failures.Add(Tuple.Create(disk, volume, error)));

                // The IOException from WriteStream faults the writer task.
                Assert.IsType<IOException>(Assert.Throws<AggregateException>(() => writer.Wait()).InnerException);
                var failure = Assert.Single(failures);
                Assert.Equal(3u, failure.Item1);
                Assert.Same(source.Name, failure.Item2);
            }
        }
    }
}
