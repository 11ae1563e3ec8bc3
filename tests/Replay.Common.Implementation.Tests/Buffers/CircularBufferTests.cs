/*
 * Tests the circular buffers made by CircularBufferFactory: the memory-mapped ring, the file-based
 * buffer the factory falls back to, resizing, and the Retain and Release reference count. Each
 * test writes records filled with one byte value, then reads the raw storage back from offset 0 to
 * see where each record landed and where the buffer wrapped.
 */
using System;
using System.IO;
using Replay.Common.Implementation.Buffers;
using Xunit;

namespace Replay.Common.Implementation.Tests.Buffers
{
    public class CircularBufferTests : IDisposable
    {
        readonly string _dir = Path.Combine(Path.GetTempPath(), "cb-" + Guid.NewGuid().ToString("N"));

        public CircularBufferTests()
        {
            Directory.CreateDirectory(_dir);
        }

        public void Dispose()
        {
            Directory.Delete(_dir, true);
        }

        /// <summary>
        /// A record of the given length with every byte set to the value, so reads show which write
        /// put each byte where.
        /// </summary>
        static byte[] Record(byte value, int length)
        {
            var record = new byte[length];
            for (int i = 0; i < length; i++)
                record[i] = value;
            return record;
        }

        [Fact]
        public void MemoryMappedRingWrapsAndReadsBack()
        {
            // With nothing at the path the mapping can be made, so the factory returns the
            // memory-mapped ring.
            var buffer = new CircularBufferFactory().Create(Path.Combine(_dir, "ring"), 8);
            Assert.IsType<MmfCircularBuffer>(buffer);
            // The Retain here is balanced by the Release at the end, taking RefCount back to 0.
            buffer.Retain();

            buffer.Write(Record(1, 4), 4);
            buffer.Write(Record(2, 4), 0, 4);
            // The second record filled the ring, so the next append starts over at offset 0.
            Assert.Equal(0, buffer.Position);
            // Writes bytes 0 and 1; Position moves to 2 and Count counts three records.
            buffer.Write(Record(3, 2), 2);
            Assert.Equal(3ul, buffer.Count);
            Assert.Equal(2, buffer.Position);

            var read = new byte[8];
            buffer.Read(read, 8, 0);
            // The raw ring: 3s at 0 to 1, what is left of the 1s at 2 to 3, and the 2s at 4 to 7.
            Assert.Equal(new byte[] { 3, 3, 1, 1, 2, 2, 2, 2 }, read);

            using (var stream = buffer.GetReadStream())
            {
                var head = new byte[8];
                // With Position at 2, the stream gives back only two bytes, starting with the
                // newest record.
                Assert.Equal(2, stream.Read(head, 0, head.Length));
                Assert.Equal(3, head[0]);
            }

            // A record that runs past the end goes on at offset 0.
            buffer.Write(Record(4, 7), 7);
            // From Position 2 the seven 4s fill offsets 2 to 7, six bytes, and the seventh lands
            // at offset 0, leaving Position at 1.
            Assert.Equal(1, buffer.Position);
            buffer.Read(read, 8, 0);
            // Only offset 1 still holds a byte of the record of 3s.
            Assert.Equal(new byte[] { 4, 3, 4, 4, 4, 4, 4, 4 }, read);

            buffer.Release();
            Assert.Equal(0, buffer.RefCount);
            buffer.Dispose();
        }

        [Fact]
        public void FallsBackToFileBufferWhenTheMappingCannotBeCreated()
        {
            var file = Path.Combine(_dir, "existing");
            // An empty file at the buffer path, so the mapping can't be created there.
            File.WriteAllBytes(file, new byte[0]);

            // A file left on disk makes CreateNew throw an IOException.
            using (var buffer = new CircularBufferFactory().Create(file, 8))
            {
                // Capacity is 8, yet the 4-byte record written at offset 6 stays whole through
                // offset 9. The next record starts again at offset 0, which is why 10 bytes are
                // read.
                Assert.IsType<FileBasedCircularBuffer>(buffer);
                buffer.Write(Record(1, 6), 6);
                buffer.Write(Record(2, 4), 4);
                buffer.Write(Record(3, 2), 2);

                var read = new byte[10];
                buffer.Read(read, 10, 0);
                // The 3s overwrite offsets 0 to 1, the 1s are left at 2 to 5 and the 2s sit at 6
                // to 9.
                Assert.Equal(new byte[] { 3, 3, 1, 1, 1, 1, 2, 2, 2, 2 }, read);
            }
            // Disposing the file buffer deletes its file.
            Assert.False(File.Exists(file));
        }

        [Fact]
        public void FileBackedMappingKeepsItsRecordsWhenResized()
        {
            using (var buffer = new MmfCircularBuffer(Path.Combine(_dir, "grow"), 8))
            {
                buffer.Write(Record(5, 4), 4);
                // Growing from 8 to 16 bytes returns true, and the 4 bytes written before are read
                // back unchanged.
                Assert.True(buffer.Resize(16));
                var read = new byte[4];
                buffer.Read(read, 4, 0);
                Assert.Equal(Record(5, 4), read);
            }
        }

        [Fact]
        public void FileBufferAppendsAtTheTailAfterItsReadStreamWasUsed()
        {
            // The callback does nothing, since this test only checks where writes go.
            using (var buffer = new CircularBufferFactory().CreateFileCircularBuffer(() => { }, Path.Combine(_dir, "tail"), 16))
            {
                buffer.Write(Record(1, 4), 4);
                // Reading through the stream must not move the point where the next Write appends.
                buffer.GetReadStream().Read(new byte[2], 0, 2);
                buffer.Write(Record(2, 4), 4);

                var read = new byte[8];
                buffer.Read(read, 8, 0);
                // The second record follows the first at offset 4, not at the point the stream
                // read up to.
                Assert.Equal(new byte[] { 1, 1, 1, 1, 2, 2, 2, 2 }, read);
            }
        }

        [Fact]
        public void FileBufferCallsItsReleaseCallbackOnce()
        {
            int released = 0;
            // The callback counts how often the buffer reports its last release.
            using (var buffer = new CircularBufferFactory().CreateFileCircularBuffer(() => released++, Path.Combine(_dir, "file"), 16))
            {
                buffer.Retain();
                buffer.Retain();
                buffer.Release();
                buffer.Release();
                // Two Retains then two Releases bring RefCount to 0, and the callback ran once.
                Assert.Equal(1, released);
                Assert.Equal(0, buffer.RefCount);
            }
        }
    }
}
