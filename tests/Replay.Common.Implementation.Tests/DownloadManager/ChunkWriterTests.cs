/*
 * Tests ChunkWriter, which writes a file in fixed-size chunks in any order and keeps a trailer
 * recording which chunks are full. Because of the trailer, a partial file can be reopened and
 * resumed. Complete drops the trailer and any final extension, leaving exactly the data. Each test
 * works in its own temporary directory, which Dispose deletes.
 */
using System;
using System.IO;
using System.Linq;
using Replay.Common.Implementation.DownloadManager;
using Xunit;

namespace Replay.Common.Implementation.Tests.DownloadManager
{
    public class ChunkWriterTests : IDisposable
    {
        readonly string _dir = Path.Combine(Path.GetTempPath(), "cw-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Ten bytes, 1 through 10, so the chunk sizes used here leave a short last chunk.
        /// </summary>
        readonly byte[] _data = Enumerable.Range(1, 10).Select(i => (byte)i).ToArray();

        public ChunkWriterTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        void WriteChunk(ChunkWriter writer, int id)
        {
            // With a chunk size of 4, chunk 2 starts at offset 8 and takes min(4, 10 − 8) = 2
            // bytes, namely 9 and 10.
            int offset = id * (int)writer.ChunkSize;
            int count = Math.Min((int)writer.ChunkSize, _data.Length - offset);
            writer.WriteChunkData(id, _data.Skip(offset).Take(count).ToArray(), 0, count);
            writer.MarkChunkFull(id);
        }

        [Fact]
        public void WritesOutOfOrderResumesAndCompletes()
        {
            var path = Path.Combine(_dir, "image.iso.part");
            using (var writer = new ChunkWriter(path, _data.Length, 4))
            {
                // Ten bytes in chunks of 4 make 3 chunks, the last one holding 2 bytes.
                Assert.Equal(3, writer.ChunkCount);
                WriteChunk(writer, 2);
                WriteChunk(writer, 0);
                // Complete refuses while chunk 1 is still empty.
                Assert.Throws<InvalidOperationException>(() => writer.Complete());
            }
            // The sized constructor does not overwrite a file that already exists.
            Assert.Throws<IOException>(() => new ChunkWriter(path, _data.Length, 4));

            // The one-argument constructor rebuilds the size and chunk state from the trailer.
            using (var resumed = new ChunkWriter(path))
            {
                Assert.Equal(new[] { 1 }, resumed.EmptyChunkIds);
                Assert.Equal(new byte[] { 9, 10 }, resumed.ReadChunkData(2, 0, 2));
                // Reading a chunk that was never marked full throws.
                Assert.Throws<IOException>(() => resumed.ReadChunkData(1, 0, 4));
                WriteChunk(resumed, 1);
                Assert.False(resumed.ContainsEmptyChunks());

                var target = resumed.Complete();
                Assert.Equal(Path.Combine(_dir, "image.iso"), target);
            }
            Assert.False(File.Exists(path));
            Assert.Equal(_data, File.ReadAllBytes(Path.Combine(_dir, "image.iso")));
        }

        [Fact]
        public void RejectsAFileWithoutTheTrailer()
        {
            var path = Path.Combine(_dir, "plain.part");
            File.WriteAllBytes(path, new byte[64]);
            // A file that ChunkWriter did not write has no valid trailer to reopen from.
            Assert.Throws<FileLoadException>(() => new ChunkWriter(path));
        }

        [Fact]
        public void CompletesInPlaceWhenTheNameHasNoExtension()
        {
            var path = Path.Combine(_dir, "download");
            string target;
            // A chunk size of 8 splits the data into chunks 0 (8 bytes) and 1 (2 bytes).
            using (var writer = new ChunkWriter(path, _data.Length, 8))
            {
                WriteChunk(writer, 0);
                WriteChunk(writer, 1);
                target = writer.Complete();
            }
            Assert.Equal(path, target);
            Assert.Equal(_data, File.ReadAllBytes(path));
        }
    }
}
