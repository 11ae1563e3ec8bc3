namespace Replay.Common.Implementation.Win32Api
{
    using System.Collections.Generic;
    using System.Threading;
    using System.Threading.Tasks;
    using Replay.Common.Containers.Contracts.Buffers;
    using Replay.Common.Contracts.Win32Api;

    /// <summary>
    /// Reads a file, disk or volume opened for overlapped I/O. Each read runs on the thread pool
    /// and waits for its own request; a failure faults the returned task. Disposing closes the
    /// handle.
    /// </summary>
    internal sealed class NativeIOReader : INativeIOReader
    {
        public NativeIOReader(IFileHandle fileHandle)
        {
            FileHandle = fileHandle;
        }

        public IFileHandle FileHandle { get; }

        public Task<NativeIOOp> StartRead(IBuffer<byte> buffer, uint offsetInBuffer, ulong readOffset, ulong length, object state = null)
        {
            return Task.Factory.StartNew(
                s => new NativeIOOp
                {
                    Buffer = buffer,
                    Offset = readOffset,
                    Length = Win32.Read(FileHandle, buffer, offsetInBuffer, readOffset, length)
                },
                state,
                CancellationToken.None,
                TaskCreationOptions.DenyChildAttach,
                TaskScheduler.Default);
        }

        public IEnumerable<ClusterExtent> GetBadClusters()
        {
            return Win32.GetBadClusters(FileHandle);
        }

        public IEnumerable<ClusterExtent> GetExtents()
        {
            return Win32.GetExtents(FileHandle);
        }

        public void Dispose()
        {
            FileHandle.Dispose();
        }
    }
}
