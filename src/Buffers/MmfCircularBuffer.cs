using System;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Threading;

using Replay.Common.Contracts.Buffers;

namespace Replay.Common.Implementation.Buffers
{
    /// <summary>
    /// A fixed-size ring in a memory-mapped view. Appends wrap to offset 0 once Position reaches
    /// Size.
    /// </summary>
    public sealed class MmfCircularBuffer : ICircularBuffer
    {
        private readonly string _fileName;
        MemoryMappedFile _mmf;
        MemoryMappedViewAccessor _fileView;
        Action _releaseCallback;
        int _refCount = 0;

        public MmfCircularBuffer(string fileName,  long maxSize)
        {
            Size = maxSize;
            _fileName = fileName;
            InitMmf();
        }
        
        public long Size { get; private set; }

        public ulong Count { get; private set; }

        public long Position { get; private set; }

        public int RefCount
        {
            get { return _refCount; }
        }

        /// <summary>
        /// Growing throws away the mapping and creates a new one. With a named file, the file on
        /// disk is reopened and extended, so its contents are kept; a memory-only mapping does not
        /// carry its old contents over.
        /// </summary>
        public bool Resize(long newSize)
        {
            bool resized = false;
            if (Size < newSize)
            {
                Size = newSize;//increase the size
                Cleanup();
                InitMmf(FileMode.OpenOrCreate);
                resized = true;
            }

            return resized;
        }

        public void Flush()
        {
            _fileView.Flush();
        }

        public void Read(byte[] buffer, int count, long offset)
        {
            _fileView.ReadArray(offset, buffer, 0, count);
        }
        
        public void Write(byte[] buffer, int count)
        {
            Write(buffer, 0, count);
        }
        
        public void Write(byte[] buffer, int offset, int count)
        {
            // A record that runs past Size goes on at offset 0: with Size 100, Position 90 and
            // count 20, the bytes go to 90-99 and 0-9, and the next append starts at 10.
            int head = (int)Math.Min(count, Size - Position);
            _fileView.WriteArray(Position,buffer,offset, head);
            _fileView.WriteArray(0, buffer, offset + head, count - head);

            Position += count;
            // The wrap check runs after the write, so Position is always less than Size between
            // calls.
            if (Position >= Size)
                Position -= Size;

            Count++;            
        }

        /// <summary>
        /// Offset writes do not move Position or Count.
        /// </summary>
        public void Write(byte[] buffer, int count, long offset)
        {
            _fileView.WriteArray(offset, buffer, 0, count);
        }

        public Stream GetReadStream()
        {
            // Only covers bytes 0 to Position. After a wrap this leaves out older data beyond
            // Position, and a zero Position gives a view of the whole mapping.
            return _mmf.CreateViewStream(0, Position, MemoryMappedFileAccess.Read);
        }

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

        public void Dispose()
        {
            Cleanup();
        }

        private void InitMmf(FileMode mode = FileMode.CreateNew)
        {
            Cleanup();

            var directoryPath = Path.GetDirectoryName(_fileName);
            // When the directory exists, the mapping is backed by a file on disk opened with the
            // given mode; by default it is new and fails if that file already exists. Otherwise
            // the path string is used as the name of a memory-only mapping.
            _mmf = directoryPath != null && Directory.Exists(directoryPath)
                ? MemoryMappedFile.CreateFromFile(_fileName, mode, Path.GetFileName(_fileName), Size, MemoryMappedFileAccess.ReadWrite)
                : MemoryMappedFile.CreateNew(_fileName, Size);
            try
            {
                _fileView = _mmf.CreateViewAccessor(0, Size);
            }
            catch
            {
                Cleanup();
                throw;
            }
        }

        /// <summary>
        /// The view is disposed before the mapping it was created from.
        /// </summary>
        private void Cleanup()
        {
            if (_fileView != null)
            {
                _fileView.Dispose();
                _fileView = null;
            }
            if (_mmf != null)
            {
                _mmf.Dispose();
                _mmf = null;
            }
        }
    }
}
