/*
 * Drives FatDriverVolume over a temp directory set up as a FAT32 or exFAT volume, with IWin32 and
 * the storage service mocked. The fixture writes a boot sector file that the volume's GUID name
 * opens, a cluster bitmap with the two files' clusters set, and per-file readers carrying those
 * cluster extents, so the volume can map files to blocks. The tests enable the volume, mark it
 * clean, touch a file and compare changed blocks against allocated ones. They then exercise the
 * metadata, dirty, disable and new-ID operations, an exFAT boot sector and a corrupt record file.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Moq;
using Replay.Common.Containers.Implementation.Collections;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Storage;
using Replay.Common.Contracts.Win32Api;
using Replay.Common.Implementation.Drivers;
using Replay.Common.Implementation.Tests.Virtualization;
using Xunit;

namespace Replay.Common.Implementation.Tests.Drivers
{
    /// <summary>
    /// A FAT32 volume as a directory: 4 KiB clusters (8 sectors), 32 reserved sectors and two FATs
    /// of 1000 sectors, so the data clusters start 254 clusters into the volume; a.txt holds
    /// clusters 10-11 of the data area, sub/b.txt clusters 20-22.
    /// </summary>
    public sealed class FatDriverVolumeTests : IDisposable
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "fat-" + Guid.NewGuid().ToString("N"));
        private readonly Mock<IWin32> _win32 = new Mock<IWin32>();
        private IDisposable _files;
        private readonly VolumeName _name;
        private readonly IStorageService _storage;

        public FatDriverVolumeTests()
        {
            Directory.CreateDirectory(Path.Combine(_dir, "sub"));
            File.WriteAllText(Path.Combine(_dir, "a.txt"), "a");
            File.WriteAllText(Path.Combine(_dir, "sub", "b.txt"), "b");
            var bootSector = new byte[4096];
            // FAT32 BPB fields: sectors per cluster at offset 13, reserved sectors at 14, FAT
            // count at 16 and sectors per FAT at 36. That gives 32 + 2 × 1000 = 2032 sectors, or
            // 254 clusters of 8 sectors, before the data area.
            bootSector[13] = 8;
            BitConverter.GetBytes((ushort)32).CopyTo(bootSector, 14);
            bootSector[16] = 2;
            BitConverter.GetBytes(1000u).CopyTo(bootSector, 36);
            File.WriteAllBytes(Path.Combine(_dir, "boot"), bootSector);

            _name = new VolumeName(_dir + Path.DirectorySeparatorChar);
            _files = VolumeFakes.Files(_win32);
            _win32.Setup(w => w.OpenVolume(_name)).Returns(Mock.Of<IFileHandle>());
            // Builds a fresh bitmap on each call, with data-area clusters 10-11 (a.txt) and 20-22
            // (b.txt) set.
            _win32.Setup(w => w.GetVolumeBitmap(It.IsAny<IFileHandle>())).Returns(() =>
            {
                var bitmap = new SparseBitmap(1000);
                bitmap.SetRange(10, 2, true);
                bitmap.SetRange(20, 3, true);
                return bitmap;
            });
            // Only reads with async false are matched. The volume's GUID name opens the boot file,
            // and any path other than the two files gets a reader with no extents.
            _win32.Setup(w => w.OpenFileForRead(It.IsAny<string>(), false)).Returns((string path, bool async) =>
                path == _name.GuidName ? VolumeFakes.Reader(Path.Combine(_dir, "boot"))
                : path.EndsWith("a.txt") ? VolumeFakes.Reader(path, new ClusterExtent { ClusterOffset = 10, ClusterLength = 2 })
                : path.EndsWith("b.txt") ? VolumeFakes.Reader(path, new ClusterExtent { ClusterOffset = 20, ClusterLength = 3 })
                : VolumeFakes.Reader(path));
            var volume = Mock.Of<IVolumeMetadata>(v => v.Name == _name && v.AllocationUnitSize == 4096 && v.FileSystem == FileSystemType.Fat32);
            _storage = Mock.Of<IStorageService>(s => s.GetMetadata(false, false, false, false) == Mock.Of<IStorageMetadata>(m => m.Volumes == new[] { volume }));
        }

        public void Dispose()
        {
            _files?.Dispose();
            // The recursive delete removes the boot file and anything else left in the directory.
            Directory.Delete(_dir, true);
        }

        [Fact]
        public void ChangedBlocksAreTheAllocatedOnesLessFilesUnchangedSinceMarkedClean()
        {
            using (var volume = new FatDriverVolume(_name, _storage, _win32.Object))
            {
                Assert.False(volume.IsEnabled);
                volume.Enable();
                // A fresh record starts at epoch 1, as the corrupt-record test shows; after Enable
                // the epoch is 2 and the volume is not yet clean.
                Assert.Equal(2u, volume.EpochNumber);
                Assert.False(volume.IsClean);
                var id = volume.Id;

                volume.DeleteLogsAndMarkClean();
                Assert.True(volume.IsClean);
                // Moving b.txt's write time a minute ahead makes it newer than the clean mark,
                // while a.txt stays unchanged.
                File.SetLastWriteTime(Path.Combine(_dir, "sub", "b.txt"), DateTime.Now.AddMinutes(1));

                // 8 KiB blocks: the FAT area (254 clusters) and, past it, b.txt (clusters 274-276); a.txt is unchanged.
                Assert.Equal(new[] { (0ul, 127ul), (137ul, 2ul) }, Extents(volume.GetChangedBlocks(CancellationToken.None)));
                // Each 8 KiB block is two clusters. a.txt at volume clusters 264-265 is block 132
                // and b.txt at 274-276 is blocks 137-138, so the allocated set adds block 132 to
                // the changed set.
                Assert.Equal(new[] { (0ul, 127ul), (132ul, 1ul), (137ul, 2ul) }, Extents(volume.GetAllocatedBlocks()));

                // Sets epoch 10 and previous epoch 7. The restored epoch reads back as 0, and the
                // enabled and clean flags stay true.
                volume.ChangeDriverMetadata(10, 7, null, null);
                var metadata = volume.GetDriverVolumeMetadata();
                Assert.Equal(new object[] { id, 10u, 7u, 0u, true, true },
                    new object[] { metadata.Id, metadata.EpochNumber, metadata.PreviousEpochNumber, metadata.RestoredEpochNumber, metadata.IsEnabled, metadata.IsClean });

                volume.SetDirty();
                Assert.False(volume.IsClean);
                // Once dirty, every allocated block counts as changed.
                Assert.Equal(Extents(volume.GetAllocatedBlocks()), Extents(volume.GetChangedBlocks(CancellationToken.None)));
                volume.Disable();
                Assert.False(volume.IsEnabled);
                volume.GenerateNewDriverVolumeId();
                Assert.NotEqual(id, volume.Id);
                // A new volume ID restarts the epoch at 1.
                Assert.Equal(1u, volume.EpochNumber);
            }
        }

        [Fact]
        public void AnExFatVolumeShiftsItsClustersPastTheClusterHeap()
        {
            // 8 sectors per cluster (shift 3) and the cluster heap 2032 sectors in: 254 clusters, as in the FAT32 layout.
            var bootSector = new byte[4096];
            // exFAT boot sector fields: the cluster heap offset in sectors is at 0x58 and the
            // sectors-per-cluster shift is at 0x6D. The FAT32 fields stay zero, yet the block
            // layout matches the FAT32 test.
            BitConverter.GetBytes(2032u).CopyTo(bootSector, 0x58);
            bootSector[0x6D] = 3;
            File.WriteAllBytes(Path.Combine(_dir, "boot"), bootSector);
            var exFat = Mock.Of<IVolumeMetadata>(v => v.Name == _name && v.AllocationUnitSize == 4096 && v.FileSystem == FileSystemType.ExFat);
            var storage = Mock.Of<IStorageService>(s => s.GetMetadata(false, false, false, false) == Mock.Of<IStorageMetadata>(m => m.Volumes == new[] { exFat }));
            using (var volume = new FatDriverVolume(_name, storage, _win32.Object))
            {
                Assert.Equal(new[] { (0ul, 127ul), (132ul, 1ul), (137ul, 2ul) }, Extents(volume.GetAllocatedBlocks()));
            }
        }

        [Fact]
        public void AnUnreadableRecordIsReplacedByANewOne()
        {
            // The record file at the volume root is not XML, so loading it fails and the volume
            // starts over with a new ID at epoch 1 and no change logs.
            File.WriteAllText(Path.Combine(_dir, "FatVolumeMetadata.xml"), "not xml");
            using (var volume = new FatDriverVolume(_name, _storage, _win32.Object))
            {
                Assert.Equal(1u, volume.EpochNumber);
                Assert.NotEqual(Guid.Empty, volume.Id);
                Assert.Empty(volume.EnumerateChangeLogFiles());
            }
        }

        /// <summary>
        /// Flattens a bitmap to (index, length) pairs so runs can be compared as arrays.
        /// </summary>
        private static (ulong, ulong)[] Extents(Replay.Common.Containers.Contracts.Collections.IBitmap bitmap)
        {
            return bitmap.EnumerateExtents().Select(e => (e.Index, e.Length)).ToArray();
        }
    }
}
