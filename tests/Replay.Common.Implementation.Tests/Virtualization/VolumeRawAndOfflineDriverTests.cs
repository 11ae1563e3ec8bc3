/*
 * Tests the raw volume reader and writer and the two offline driver-volume back ends. Each test
 * instance gets its own temp directory and its own IWin32 mock. The raw tests map the volume's
 * GUID name to a file through VolumeFakes. The FAT offline test keeps its flag and epoch record as
 * files in that directory, which FatDriverVolume reads back. The FsFlt test checks only that every
 * call is forwarded to ITevoLibWrapper with the drive path.
 */
using System;
using System.IO;
using Moq;
using Replay.Common.Containers.Implementation.Buffers;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.TevoLib;
using Replay.Common.Contracts.Win32Api;
using Replay.Common.Implementation.Drivers;
using Replay.Common.Implementation.Virtualization;
using Xunit;

namespace Replay.Common.Implementation.Tests.Virtualization
{
    public sealed class VolumeRawAndOfflineDriverTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance per test, so each test gets a fresh, empty directory.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "offline-" + Guid.NewGuid().ToString("N"));
        private readonly Mock<IWin32> _win32 = new Mock<IWin32>();
        /// <summary>
        /// Set only by the FAT offline test; it holds the streams VolumeFakes.Files opened.
        /// </summary>
        private IDisposable _files;

        public VolumeRawAndOfflineDriverTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            // Open streams are closed before the directory is deleted, so the recursive delete
            // does not meet files still in use.
            _files?.Dispose();
            Directory.Delete(_dir, true);
        }

        [Fact]
        public void RawWriterAndReaderGoToTheVolumeByItsGuidName()
        {
            // The image file's path serves as the volume's GUID name, so the factory must open
            // exactly this path.
            var device = Path.Combine(_dir, "volume.img");
            File.WriteAllBytes(device, new byte[4096]);
            var volume = new VolumeName(device, @"E:\");
            _win32.Setup(w => w.OpenFileForWrite(device, true)).Returns(VolumeFakes.Writer(device));
            _win32.Setup(w => w.OpenFileForRead(device, true)).Returns(VolumeFakes.Reader(device));
            var factory = new VolumeRawReaderWriterFactory(_win32.Object);

            using (var writer = factory.OpenForWrite(volume, true))
            {
                // Starting at index 2 of {0, 0, 1, 2, 3}, three bytes (1, 2, 3) go to volume
                // offsets 1024 to 1026.
                writer.StartWrite(new AdHocBuffer<byte>(new byte[] { 0, 0, 1, 2, 3 }), 2, 1024, 3, null).Wait();
            }

            var read = new AdHocBuffer<byte>(new byte[4]);
            using (var reader = factory.OpenForRead(volume, true))
            {
                // The same three bytes are read into index 1 of a 4-byte buffer, leaving index 0
                // as zero.
                Assert.Equal(3ul, reader.StartRead(read, 1, 1024, 3, null).Result.Length);
            }

            Assert.Equal(new byte[] { 0, 1, 2, 3 }, read.Block);
        }

        [Fact]
        public void RawReaderDisposesItsNativeReaderOnce()
        {
            var native = new Mock<INativeIOReader>();
            var reader = new VolumeRawReader(native.Object);
            reader.Dispose();
            // A second Dispose must not reach the native reader again.
            reader.Dispose();
            native.Verify(n => n.Dispose(), Times.Once());
        }

        [Fact]
        public void OfflineFatVolumeKeepsItsFlagsAndEpochsInTheVolumeRecord()
        {
            _files = VolumeFakes.Files(_win32);
            var offline = new OfflineDriverVolumeFat(_dir, _win32.Object, null);

            // A fresh directory has no volume record yet, so the flags read as 0.
            Assert.Equal(0u, offline.GetFlags());
            offline.SetFlags((uint)(P2VVolumeFlags.Enabled | P2VVolumeFlags.Clean));
            // Only Enabled is kept; the Clean bit passed to SetFlags does not persist.
            Assert.Equal((uint)P2VVolumeFlags.Enabled, offline.GetFlags());

            using (var volume = new FatDriverVolume(new VolumeName(_dir), null, _win32.Object))
            {
                // Marking clean through FatDriverVolume writes the same record that the offline
                // view reads.
                volume.DeleteLogsAndMarkClean();
            }

            // DeleteLogsAndMarkClean adds both Clean and DeactivatedAsSecondary to Enabled.
            Assert.Equal((uint)(P2VVolumeFlags.Enabled | P2VVolumeFlags.Clean | P2VVolumeFlags.DeactivatedAsSecondary), offline.GetFlags());

            offline.SetEpoch(600, 500);
            // SetEpoch leaves only Enabled, dropping the Clean and DeactivatedAsSecondary bits set
            // above.
            Assert.Equal((uint)P2VVolumeFlags.Enabled, offline.GetFlags());
            using (var volume = new FatDriverVolume(new VolumeName(_dir), null, _win32.Object))
            {
                // A new FatDriverVolume over the directory sees epoch 600 and previous epoch 500.
                Assert.Equal(new[] { 600u, 500u }, new[] { volume.EpochNumber, volume.PreviousEpochNumber });
            }

            // A missing Enabled bit does not disable; there is no change log file.
            offline.SetFlags(0);
            Assert.Equal((uint)P2VVolumeFlags.Enabled, offline.GetFlags());
            Assert.Empty(offline.GetLogFileAllocatedClusters());
        }

        [Fact]
        public void OfflineFsFltVolumeHandsFlagsAndEpochsToTheDriverLibrary()
        {
            var tevo = new Mock<ITevoLibWrapper>();
            tevo.Setup(t => t.GetFlagsInOfflineVolume(@"F:\")).Returns(3u);
            // Every offline call below is checked to reach ITevoLibWrapper with the drive path F:\
            // and unchanged values.
            var offline = new OfflineDriverVolumeFsFlt(@"F:\", Guid.NewGuid(), tevo.Object, _win32.Object);

            Assert.Equal(3u, offline.GetFlags());
            offline.SetFlags(7);
            offline.SetFailoverFileClean();
            offline.SetEpoch(600, 500);

            tevo.Verify(t => t.SetFlagsInOfflineVolume(@"F:\", 7));
            tevo.Verify(t => t.SetFailoverFileClean(@"F:\"));
            tevo.Verify(t => t.SetEpochInOfflineVolume(@"F:\", 600, 500));
        }
    }
}
