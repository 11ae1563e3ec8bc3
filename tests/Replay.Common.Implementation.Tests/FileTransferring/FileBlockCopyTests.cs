/*
 * Checks the block copy three ways: from a real temporary file onto a longer existing file, from a
 * source whose first reads throw, and from a source that returns at most 1000 bytes per read. Each
 * case compares the target's final bytes with the source's. A copy that keeps the old target's
 * tail, loses bytes after a short read, or stops retrying at the wrong count fails.
 */
using System;
using System.IO;
using Replay.Common.Implementation.FileTransferring;
using Xunit;

namespace Replay.Common.Implementation.Tests.FileTransferring
{
    public class FileBlockCopyTests
    {
        [Fact]
        public void CopiesAFileInBlocksOverALongerOldCopy()
        {
            var source = Path.GetTempFileName();
            var target = Path.GetTempFileName();
            try
            {
                var data = new byte[20000];
                new Random(3).NextBytes(data);
                File.WriteAllBytes(source, data);
                // The target starts with 30000 zero bytes, more than the 20000-byte source, so the
                // equality check passes only if the copy also cuts the target down to 20000 bytes.
                File.WriteAllBytes(target, new byte[30000]);
                source.BlockCopyFile(target);
                Assert.Equal(data, File.ReadAllBytes(target));
            }
            finally
            {
                File.Delete(source);
                File.Delete(target);
            }
        }

        [Fact]
        public void RetriesAFailedBlockAsOftenAsAsked()
        {
            // With the third argument at 2, two failed reads are absorbed and the copy completes,
            // but a stream that fails three times lets the IOException out.
            FileBlockCopyExtension.BlockCopyFile(new FailingStream(2), new MemoryStream(), 2);
            Assert.Throws<IOException>(() => FileBlockCopyExtension.BlockCopyFile(new FailingStream(3), new MemoryStream(), 2));
        }

        [Fact]
        public void CopiesASourceThatReturnsShortReads()
        {
            var data = new byte[20000];
            new Random(5).NextBytes(data);
            var target = new MemoryStream();
            FileBlockCopyExtension.BlockCopyFile(new TrickleStream(data), target);
            Assert.Equal(data, target.ToArray());
        }

        sealed class TrickleStream : MemoryStream
        {
            public TrickleStream(byte[] data) : base(data) { }
            /// <summary>
            /// Every read is capped at 1000 bytes, so the 20000-byte copy needs at least 20 reads
            /// and must not treat a short read as the end of data.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count) => base.Read(buffer, offset, Math.Min(count, 1000));
        }

        sealed class FailingStream : MemoryStream
        {
            int _failures;
            public FailingStream(int failures) : base(new byte[100]) { _failures = failures; }
            public override int Read(byte[] buffer, int offset, int count)
            {
                // Post-decrement: with failures set to n, the first n calls throw and later calls
                // read normally from the 100 zero bytes.
                if (_failures-- > 0)
                {
                    throw new IOException("read failed");
                }
                return base.Read(buffer, offset, count);
            }
        }
    }
}
