using System;
using System.IO;

namespace Replay.Common.Contracts.Buffers
{
    /// <summary>
    /// A fixed-size ring of records on disk or in mapped memory, shared by reference count.
    /// </summary>
    public interface ICircularBuffer : IDisposable
    {
        long Size { get; }

        /// <summary>
        /// Number of records appended.
        /// </summary>
        ulong Count { get; }

        /// <summary>
        /// Offset of the next append.
        /// </summary>
        long Position { get; }

        int RefCount { get; }

        bool Resize(long newSize);

        void Flush();

        void Read(byte[] buffer, int count, long offset);

        void Write(byte[] buffer, int count);

        void Write(byte[] buffer, int offset, int count);

        void Write(byte[] buffer, int count, long offset);

        Stream GetReadStream();

        void Retain();

        void Release();
    }
}
