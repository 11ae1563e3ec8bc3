using System;
using System.Threading.Tasks;
using Replay.Common.Containers.Contracts.Buffers;

namespace Replay.Common.Contracts.Win32Api
{
    /// <summary>
    /// Raw writing to an opened file, disk or volume; offsets and lengths are in bytes and, for an
    /// unbuffered handle, whole sectors. Disposing closes the handle.
    /// </summary>
    public interface INativeIOWriter : IDisposable
    {
        IFileHandle FileHandle { get; }

        /// <summary>Writes length bytes of buffer from offsetInBuffer on at writeOffset.</summary>
        Task<NativeIOOp> StartWrite(IBuffer<byte> buffer, uint offsetInBuffer, ulong writeOffset, ulong length, object state = null);

        /// <summary>Sets the file's end (its size in bytes).</summary>
        void SetFileSize(ulong size);
    }
}
