using System;
using System.IO;
using System.Threading;

using Replay.Common.Contracts.Buffers;

namespace Replay.Common.Implementation.Buffers
{

    // File Based Circular Buffer is used if there is no memory for memory mapped file
    public sealed class FileBasedCircularBuffer : ICircularBuffer
    {
        /// <summary>
        /// The buffer keeps one seek position in two roles: appends at the tail and reads or writes
        /// at explicit offsets.
        /// </summary>
        FileStream _fileStream;
        Action _releaseCallback;
        int _refCount = 0;

        public FileBasedCircularBuffer(Action releaseCallback, string fileName, long maxSize)
            : this(fileName, maxSize)
        {
            _releaseCallback = releaseCallback;
        }

        public FileBasedCircularBuffer(string fileName, long maxSize)
        {
            Size = maxSize;
            // FileShare.Read lets other readers open the file while this instance holds write
            // access.
            _fileStream = new FileStream(fileName, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read);
        }

        public long Size { get; private set; }

        public ulong Count { get; private set; }

        public long Position { get; private set; }

        public int RefCount
        {
            get { return _refCount; }
        }

        /// <summary>
        /// Only growing changes anything. The file grows on write, and the new size only moves the
        /// wrap point.
        /// </summary>
        public bool Resize(long newSize)
        {
            bool resized = false;
            if (Size < newSize)
            {
                Size = newSize; //increase the size
                resized = true;
            }

            return resized;
        }

        public void Flush()
        {
            _fileStream.Flush();
        }

        public void Read(byte[] buffer, int count, long offset)
        {
            _fileStream.Seek(offset, SeekOrigin.Begin);
            _fileStream.Read(buffer, 0, count);
        }

        public void Write(byte[] buffer, int count)
        {
            Write(buffer, 0, count);
        }

        public void Write(byte[] buffer, int count, long offset)
        {
            _fileStream.Seek(offset, SeekOrigin.Begin);
            _fileStream.Write(buffer, 0, count);
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            // The wrap check happens before the write, so a record can run past Size. With Size
            // 100, Position 90 and count 20, the bytes go to 90–109 and the next append starts at
            // 0.
            if (Position >= Size)
            {
                Position = 0;
            }

            // An offset read or write, the read stream or a wrap may have moved the stream away
            // from the tail, so the append seeks back to Position first.
            if (_fileStream.Position != Position)
            {
                _fileStream.Seek(Position, SeekOrigin.Begin);
            }

            _fileStream.Write(buffer, offset, count);

            Position += count;
            Count++;
        }
        
        public Stream GetReadStream()
        {
            // Returns the live write stream rather than a copy. Rewinding or reading it moves the
            // seek position, so the next append seeks back to Position first.
            _fileStream.Position = 0;
            return _fileStream;
        }

        /// <summary>
        /// Each buffer gets only one callback call, no matter how many retains it had.
        /// </summary>
        public void Release()
        {
            Interlocked.Decrement(ref _refCount);
            if (_releaseCallback != null)
            {
                _releaseCallback();
                _releaseCallback = null;
            }
        }

        public void Retain()
        {
            Interlocked.Increment(ref _refCount);
        }

        /// <summary>
        /// Deleting the file is best effort. Failures are ignored.
        /// </summary>
        public void Dispose()
        {
            if (_fileStream != null)
            {
                var f = _fileStream.Name;
                _fileStream.Dispose();
                _fileStream = null;

                try
                {
                    if (File.Exists(f))
                        File.Delete(f);
                }
                catch (Exception)
                {
                }
            }
        }
    }
}
