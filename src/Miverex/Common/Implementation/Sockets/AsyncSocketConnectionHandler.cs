namespace Miverex.Common.Implementation.Sockets
{
    using Common.Contracts.Sockets;
    using Containers.Contracts.Buffers;
    using Replay.Logging;
    using System;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Base of a handler of one accepted socket connection: reads fixed-size structures from the
    /// socket and completes <see cref="TaskCompletionSource"/> when the handling ends (with the
    /// failure of a task it continued from, or cancelled by the token).
    /// </summary>
    public abstract class AsyncSocketConnectionHandler
    {
        protected AsyncSocketConnectionHandler(IBufferAllocator<byte> allocator, CancellationToken cancellationToken, ISocket socket)
        {
            BufferAllocator = allocator;
            Socket = socket;
            Logger = LoggerFactory.Instance.GetLogger(GetType());
            TaskCompletionSource = new TaskCompletionSource<object>();
            cancellationToken.Register(() => TaskCompletionSource.TrySetCanceled());
        }

        protected IBufferAllocator<byte> BufferAllocator { get; }

        protected ISocket Socket { get; }

        protected ILogger Logger { get; }

        /// <summary>Completes when the handling of the connection ends.</summary>
        protected TaskCompletionSource<object> TaskCompletionSource { get; }

        /// <summary>Starts handling the connection and returns at once.</summary>
        public abstract void StartHandlingConnection();

        /// <summary>
        /// Runs <paramref name="continuation"/> after <paramref name="task"/> succeeds; a failed or
        /// cancelled task, or a continuation that throws, ends the handling the same way.
        /// </summary>
        protected Task FailOrContinueWith(Task task, Action<Task> continuation)
        {
            return task.ContinueWith(t =>
            {
                if (t.IsFaulted)
                {
                    TaskCompletionSource.TrySetException(t.Exception.InnerExceptions);
                }
                else if (t.IsCanceled)
                {
                    TaskCompletionSource.TrySetCanceled();
                }
                else
                {
                    try
                    {
                        continuation(t);
                    }
                    catch (Exception exception)
                    {
                        TaskCompletionSource.TrySetException(exception);
                    }
                }
            }, TaskContinuationOptions.ExecuteSynchronously);
        }

        /// <summary>
        /// Reads one structure of <typeparamref name="T"/>'s marshalled size from the socket;
        /// throws <see cref="SocketConnectionClosedException"/> when the peer closes first.
        /// </summary>
        protected T ReadDataStructure<T>() where T : new()
        {
            var buffer = new byte[Marshal.SizeOf(typeof(T))];
            for (int read = 0, count; read < buffer.Length; read += count)
            {
                count = Socket.Receive(buffer, read, buffer.Length - read);
                if (count == 0)
                {
                    throw new SocketConnectionClosedException("The connection was closed by the remote side.");
                }
            }

            var handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
            try
            {
                return (T)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(T));
            }
            finally
            {
                handle.Free();
            }
        }
    }
}
