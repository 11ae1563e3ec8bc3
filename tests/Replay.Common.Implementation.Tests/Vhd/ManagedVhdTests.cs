/*
 * Creates, writes, reopens, snapshots, merges and deletes VHD files through VhdVirtualDiskFactory,
 * each test in its own temp folder that the constructor makes and Dispose removes. Data comes from
 * Pattern as seeded random bytes, so a later check regenerates the expected bytes from the same
 * length and seed. Read wraps a whole-sector read into a fresh array. The remote test sends the
 * same operations through LocalMachine, which maps the remote file calls onto the local file
 * system and records every path it opens.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Replay.Common.Containers.Implementation.Buffers;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Implementation.Virtualization.Vhd;
using Replay.Common.SSHClient;
using Xunit;

namespace Replay.Common.Implementation.Tests.Vhd
{
    /// <summary>
    /// VHD files made in managed code (useNativeApi false) through the factory, as a caller makes them.
    /// </summary>
    public sealed class ManagedVhdTests : IDisposable
    {
        /// <summary>
        /// 64 MiB, which is 131072 sectors of 512 bytes.
        /// </summary>
        private const ulong Capacity = 64 * 1024 * 1024;

        /// <summary>
        /// The GUID gives each test instance its own folder, since xUnit builds a new instance for
        /// every test.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "managed-vhd-" + Guid.NewGuid().ToString("N"));
        private readonly VhdVirtualDiskFactory _factory = new VhdVirtualDiskFactory();

        public ManagedVhdTests()
        {
            Directory.CreateDirectory(_folder);
        }

        public void Dispose()
        {
            // The recursive delete removes whatever files a test left, including ones left when an
            // assertion failed midway.
            Directory.Delete(_folder, true);
        }

        /// <summary>
        /// Runs once with a fixed file (preallocate true) and once with a dynamic file (false).
        /// </summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void SectorsWrittenToANewDiskReadBackThroughOpen(bool preallocate)
        {
            var path = Path.Combine(_folder, "disk.vhd");
            using (var disk = _factory.Create(path, Capacity, 512, false, preallocate))
            {
                // 67108864 / 512 = 131072 sectors.
                Assert.Equal(Capacity / 512, disk.TotalSectorCapacity);
                // Eight sectors starting at sector 1000, made from seed 3, are the only data
                // written.
                disk.Write(VirtualDiskTarget.Base, 1000, 8, 512, new AdHocBuffer<byte>(Pattern(8 * 512, 3)));
            }

            // A fixed file holds the whole capacity and its footer; a dynamic one only what was written.
            long length = new FileInfo(path).Length;
            // A fixed file is 67108864 + 512 = 67109376 bytes, with the footer taking one sector;
            // a dynamic file stays under 4 MiB, far below its capacity.
            Assert.True(preallocate ? length == (long)Capacity + 512 : length < 4 * 1024 * 1024);
            using (var disk = _factory.Open(path))
            {
                Assert.False(disk.HasSnapshot);
                Assert.Equal(Pattern(8 * 512, 3), Read(disk, VirtualDiskTarget.Base, 1000, 8));
                // Sector 999, just before the write, reads as zeros in both layouts.
                Assert.Equal(new byte[512], Read(disk, VirtualDiskTarget.Base, 999, 1));
                // A buffer that is part of a larger block is filled from its own start.
                var block = new byte[3 * 512];
                // The subset starts at byte 512 of block, so a one-sector read fills bytes 512 to
                // 1023 and leaves the rest zero.
                disk.Read(VirtualDiskTarget.Base, 1000, 1, 512, new SubsetBuffer<byte>(new AdHocBuffer<byte>(block), 512, 1024, false));
                Assert.Equal(new byte[512].Concat(Pattern(8 * 512, 3).Take(512)).Concat(new byte[512]), block);
                // Without a snapshot, reading the Snapshot target throws VhdException.
                Assert.Throws<VhdException>(() => Read(disk, VirtualDiskTarget.Snapshot, 0, 1));
            }

            // A missing file raises a VhdException that wraps the FileNotFoundException, and
            // opening it does not create the file.
            Assert.IsType<FileNotFoundException>(Assert.Throws<VhdException>(() => _factory.Open(path + ".missing")).InnerException);
            Assert.False(File.Exists(path + ".missing"));
        }

        [Fact]
        public void ASnapshotLayerTakesTheWritesAndMergesBackIntoTheBase()
        {
            var path = Path.Combine(_folder, "system.vhd");
            using (var disk = _factory.Create(path, Capacity, 512, false, true))
            {
                disk.Write(VirtualDiskTarget.Base, 0, 16, 512, new AdHocBuffer<byte>(Pattern(16 * 512, 1)));
                // Metadata written to the base before the snapshot stays readable through the
                // Snapshot target after reopening.
                disk.WriteCustomMetadata(VirtualDiskTarget.Base, "volume", "C:");
                disk.TakeSnapshot();
                // The snapshot file sits next to the base, with -snapshot added before the
                // extension.
                Assert.Equal(Path.Combine(_folder, "system-snapshot.vhd"), disk.SnapshotFileName);
                // A second TakeSnapshot while one exists throws.
                Assert.Throws<VhdException>(() => disk.TakeSnapshot());
                // Sectors 4 and 5 go only into the snapshot layer.
                disk.Write(VirtualDiskTarget.Snapshot, 4, 2, 512, new AdHocBuffer<byte>(Pattern(2 * 512, 9)));
            }

            var expected = Pattern(16 * 512, 1);
            // The expected view is the 16 base sectors with bytes 2048 to 3071 (sectors 4 and 5)
            // replaced by the seed-9 pattern.
            Array.Copy(Pattern(2 * 512, 9), 0, expected, 4 * 512, 2 * 512);
            using (var disk = _factory.Open(path))
            {
                Assert.True(disk.HasSnapshot);
                Assert.Equal("C:", disk.ReadCustomMetadata(VirtualDiskTarget.Snapshot, "volume"));
                Assert.Null(disk.ReadCustomMetadata(VirtualDiskTarget.Snapshot, "missing"));
                // Reading through Snapshot combines the layers: sectors the snapshot holds come
                // from it, and all others come from the base.
                Assert.Equal(expected, Read(disk, VirtualDiskTarget.Snapshot, 0, 16));
            }

            var merged = Path.Combine(_folder, "merged.vhd");
            // The merge writes into a copy, so system.vhd and its snapshot stay as they were for
            // the checks below.
            File.Copy(path, merged);
            using (var snapshot = File.OpenRead(SnapshotPath(path)))
            using (var source = File.OpenRead(path))
            using (var target = File.Open(merged, FileMode.Open))
            {
                new VhdVirtualDiskMergerFactory().Create(64 * 1024).MergeSnapshotIntoBaseDisk(snapshot, source, target, CancellationToken.None);
            }

            // A fixed VHD stores sector n at byte n × 512, so the first 8192 bytes of the merged
            // file are the merged disk contents.
            Assert.Equal(expected, File.ReadAllBytes(merged).Take(16 * 512).ToArray());
            using (var disk = _factory.Open(path))
            {
                // Deleting the Snapshot target removes its file and leaves the base data as it was
                // before the snapshot.
                disk.Delete(VirtualDiskTarget.Snapshot);
                Assert.False(File.Exists(Path.Combine(_folder, "system-snapshot.vhd")));
                Assert.Equal(Pattern(16 * 512, 1), Read(disk, VirtualDiskTarget.Base, 0, 16));
                disk.Delete(VirtualDiskTarget.Base);
            }

            // Every other file is gone, the base and its metadata file included.
            Assert.Empty(Directory.GetFiles(_folder).Where(f => !f.EndsWith("merged.vhd")));
        }

        [Fact]
        public void RemoteDisksGoThroughTheRemoteMachine()
        {
            // LocalMachine serves the remote calls from the local disk, so the factory's remote
            // path runs without SSH.
            var machine = new LocalMachine();
            // The path uses forward slashes as on Linux; SnapshotFileName keeps them, as checked
            // below.
            var path = _folder + "/remote/disk.vhd";
            Directory.CreateDirectory(_folder + "/remote");
            using (var disk = _factory.CreateRemote(path, Capacity, 512, false, false, machine))
            {
                disk.Write(VirtualDiskTarget.Base, 8, 1, 512, new AdHocBuffer<byte>(Pattern(512, 5)));
                disk.WriteCustomMetadata(VirtualDiskTarget.Base, "key", "value");
                disk.TakeSnapshot();
                disk.Write(VirtualDiskTarget.Snapshot, 9, 1, 512, new AdHocBuffer<byte>(Pattern(512, 6)));
            }

            using (var disk = _factory.OpenRemote(path, machine))
            {
                Assert.Equal(_folder + "/remote/disk-snapshot.vhd", disk.SnapshotFileName);
                // Sector 8 comes from the base and sector 9 from the snapshot, read as one
                // two-sector run.
                Assert.Equal(Pattern(512, 5).Concat(Pattern(512, 6)), Read(disk, VirtualDiskTarget.Snapshot, 8, 2));
                Assert.Equal("value", disk.ReadCustomMetadata(VirtualDiskTarget.Snapshot, "key"));
            }

            // Custom metadata is kept in a disk-custommetadata.xml file beside the disk, and it is
            // opened through the remote machine.
            Assert.Contains(_folder + "/remote/disk-custommetadata.xml", machine.Opened);
        }

        private static string SnapshotPath(string basePath)
        {
            // Follows the same -snapshot naming that SnapshotFileName is checked against above.
            return basePath.Replace(".vhd", "-snapshot.vhd");
        }

        private static byte[] Read(IVirtualDisk disk, VirtualDiskTarget target, ulong sector, ulong count)
        {
            // Sized for count sectors of 512 bytes, matching the sector size passed to Read.
            var data = new byte[count * 512];
            disk.Read(target, sector, count, 512, new AdHocBuffer<byte>(data));
            return data;
        }

        private static byte[] Pattern(int length, int seed)
        {
            var data = new byte[length];
            // A fixed seed gives the same bytes on every call, so Pattern(n, s) can be regenerated
            // for comparison.
            new Random(seed).NextBytes(data);
            return data;
        }

        /// <summary>
        /// A remote Linux machine whose files are this machine's.
        /// </summary>
        private sealed class LocalMachine : IRemoteLinuxMachine
        {
            /// <summary>
            /// Every path opened for read or read-write, in call order, for the metadata assertion.
            /// </summary>
            public System.Collections.Generic.List<string> Opened { get; } = new System.Collections.Generic.List<string>();

            public bool FileExists(string path) => File.Exists(path);

            public void DeleteFile(string path) => File.Delete(path);

            public Stream OpenFileForRead(string path)
            {
                Opened.Add(path);
                return File.OpenRead(path);
            }

            public Stream CreateOrOpenFileForReadWrite(string path)
            {
                Opened.Add(path);
                // OpenOrCreate lets one call both create new disk or metadata files and reopen
                // existing ones.
                return File.Open(path, FileMode.OpenOrCreate, FileAccess.ReadWrite);
            }
        }
    }
}
