namespace Replay.Common.Implementation.Win32Api
{
    using System.Threading;
    using System.Threading.Tasks;
    using Replay.Common.Containers.Contracts.Buffers;
    using Replay.Common.Contracts.Win32Api;

    /// <summary>
    /// Writes a file, disk or volume opened for overlapped I/O. Each write runs on the thread pool
    /// and waits for its own request; a failure faults the returned task. Disposing closes the
    /// handle.
    /// </summary>
    internal sealed class NativeIOWriter : INativeIOWriter
    {
        public NativeIOWriter(IFileHandle fileHandle)
        {
            FileHandle = fileHandle;
        }

        public IFileHandle FileHandle { get; }

        public Task<NativeIOOp> StartWrite(IBuffer<byte> buffer, uint offsetInBuffer, ulong writeOffset, ulong length, object state = null)
        {
            return Task.Factory.StartNew(
                s => new NativeIOOp
                {
                    Buffer = buffer,
                    Offset = writeOffset,
                    Length = Win32.Write(FileHandle, buffer, offsetInBuffer, writeOffset, length)
                },
                state,
                CancellationToken.None,
                TaskCreationOptions.DenyChildAttach,
                TaskScheduler.Default);
        }

        public void SetFileSize(ulong size)
        {
            Win32.SetFileSize(FileHandle, size);
        }

        public void Dispose()
        {
            FileHandle.Dispose();
        }
    }
}
