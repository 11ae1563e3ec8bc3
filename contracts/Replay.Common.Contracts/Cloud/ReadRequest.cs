using System;
using System.Threading;

namespace Replay.Common.Contracts.Cloud
{
    /// <summary>
    /// A read of <see cref="Count"/> bytes into <see cref="DataBuffer"/> from
    /// <see cref="BlockOffset"/> on, done in parts by several workers. Each part reports the
    /// bytes it received (ProcessBytes) and then the bytes it is done with (ProcessBlock); the
    /// request is complete when all <see cref="Count"/> bytes are done or a part fails.
    /// </summary>
    public class ReadRequest<T>
    {
        private readonly ManualResetEventSlim _completed = new ManualResetEventSlim(false);
        private long _doneBytes;
        private int _processedBytes;

        public ReadRequest(ulong offset, uint count, T dataBuffer)
        {
            BlockOffset = offset;
            Count = count;
            DataBuffer = dataBuffer;
            if (count == 0)
            {
                _completed.Set();
            }
        }

        /// <summary>
        /// Where in <see cref="DataBuffer"/> the read data starts.
        /// </summary>
        public ulong BlockOffset { get; private set; }

        public uint Count { get; private set; }

        public T DataBuffer { get; private set; }

        /// <summary>
        /// The bytes the parts received.
        /// </summary>
        public int ProcessedBytes => Volatile.Read(ref _processedBytes);

        public bool IsRequestFailed => Exception != null;

        public Exception Exception { get; private set; }

        public void ProcessBytes(int processedBytes)
        {
            Interlocked.Add(ref _processedBytes, processedBytes);
        }

        /// <summary>
        /// Marks <paramref name="blocksToProcess"/> more bytes of the request as done.
        /// </summary>
        public void ProcessBlock(int blocksToProcess)
        {
            if (Interlocked.Add(ref _doneBytes, blocksToProcess) >= Count)
            {
                _completed.Set();
            }
        }

        /// <summary>
        /// Fails the request; a negative <paramref name="blocksToProcess"/> completes it at once,
        /// any other count is marked as done.
        /// </summary>
        public void FailRequest(Exception exception, int blocksToProcess)
        {
            if (Exception == null)
            {
                Exception = exception;
            }

            if (blocksToProcess < 0)
            {
                _completed.Set();
            }
            else
            {
                ProcessBlock(blocksToProcess);
            }
        }

        /// <summary>
        /// Waits until the request is complete.
        /// </summary>
        public void Wait(CancellationToken cancellationToken)
        {
            _completed.Wait(cancellationToken);
        }
    }
}
