namespace Miverex.Common.Implementation.Sockets
{
    using Common.Contracts.Sockets;
    using Containers.Contracts.Buffers;
    using System;
    using System.Linq;
    using System.Net.Sockets;
    using System.Runtime.InteropServices;
    using System.Threading;
    using System.Threading.Tasks;

    /// <summary>
    /// Implementation of a socket read/write connection handler that can handle request/response communication.
    /// Performs an infinite loop of reading a message of type TRequest and sending that message to 
    /// <see cref="StartHandlingRequest"/> to produce the variable response length reply, and write that to the channel.
    /// </summary>
    public abstract class RequestResponseSocketConnectionHandler<TRequest> : AsyncSocketConnectionHandler where TRequest : new()
    {
        /// <summary>
        /// Winsock error codes for a connection reset by the network, aborted locally or reset by
        /// the peer. Any of these means the peer has gone, so the handler completes normally
        /// instead of faulting.
        /// </summary>
        private static readonly int[] _connectionClosedErrorCodes = new[]
        {
            10052,
            10053,
            10054
        };

        /// <summary>
        /// Winsock "connection timed out" code. A read timeout ends the handler quietly, with a
        /// warning rather than a failure.
        /// </summary>
        private const int SocketErrorTimeout = 10060;

        protected RequestResponseSocketConnectionHandler(
            IBufferAllocator<byte> allocator, CancellationToken cancellationToken, ISocket socket)
            : base(allocator, cancellationToken, socket) { }

        /// <summary>
        /// Start handling the connection asynchronously and return immediately
        /// </summary>
        public override void StartHandlingConnection()
        {
            var initializationTask = StartInitializingConnection();
            if (initializationTask != null)
            {
                // The first read waits for the initialization task, so a derived class can finish
                // its set-up before any request is read.
                FailOrContinueWith(initializationTask, _ => StartReadingNextRequest());
            }
            else
            {
                StartReadingNextRequest();
            }
        }

        /// <summary>
        /// Performs any initializations that should be executed before the starting to read the data
        /// </summary>
        /// <returns>It can be overridden by a derived class to peform operations that should be performed at the start of the thread</returns>
        protected virtual Task StartInitializingConnection()
        {
            // Null rather than a task tells the caller there is no initialization to wait for, so
            // reading starts at once.
            return null;
        }

        /// <summary>
        /// Indefinitely reads from the socket, receives requests, and sends a response.
        /// </summary>
        private Task StartReadingNextRequest()
        {
            // Reading runs on a pool task, so StartHandlingConnection returns without blocking on
            // the socket.
            return Task.Factory.StartNew(ReadNextRequest);
        }

        private void ReadNextRequest()
        {
            // Once the completion source is set, no further reads are started and the loop ends
            // here.
            if (TaskCompletionSource.Task.IsCompleted)
            {
                Logger.Trace("Stopping handling requests");
            }
            else
            {
                try
                {
                    Logger.Trace("Starting handling next request");
                     // Read the next data structure from the socket
                    var nextRequest = ReadDataStructure<TRequest>();
                    // Handle the request and return an immediate response
                    var task = StartHandlingRequest(nextRequest);
                    Logger.Trace("Task is running");
                    // The next read starts only after this request's task has finished, so
                    // requests on one connection are handled strictly one at a time.
                    FailOrContinueWith(task, _ =>
                    {
                        Logger.Trace("Finished handling request");
                        ReadNextRequest();
                    });
                }
                catch (SocketException exc)
                {
                    if (_connectionClosedErrorCodes.Contains(exc.ErrorCode))
                    {
                        Logger.DebugException(exc,
                            "Socket connection to {0} closed with a Socket Exception; handler completing",
                            Socket.RemoteEndPoint);
                        // TrySetResult is used because the completion source may already be set; a
                        // second completion is ignored rather than throwing.
                        TaskCompletionSource.TrySetResult(null);
                    }
                    else if (exc.ErrorCode == SocketErrorTimeout)
                    {
                        Logger.Warn("Timeout reading from connection to {0}; handler completing",
                            Socket.RemoteEndPoint);
                        TaskCompletionSource.TrySetResult(null);
                    }
                    else
                    {
                        Logger.DebugException(exc, "Dumping socket exception for diagnosis.");
                        TaskCompletionSource.TrySetException(exc);
                        // Other socket errors are rethrown, which faults the task running this
                        // read.
                        throw;
                    }
                }
                catch (SocketConnectionClosedException exc)
                {
                    // The endpoint is checked for null here because the connection may already be
                    // gone when this is logged.
                    Logger.DebugException(exc,
                        "Socket connection to {0} closed with a Socket Connection Closed Exception; handler completing",
                        Socket == null || Socket.RemoteEndPoint == null
                            ? "unknown"
                            : Socket.RemoteEndPoint.ToString());
                    TaskCompletionSource.TrySetResult(null);
                }
                catch (Exception exc)
                {
                    Logger.DebugException(exc, "Dumping generic exception for diagnosis.");
                    TaskCompletionSource.TrySetException(exc);
                    throw;
                }
            }
        }

        /// <summary>
        /// Starts handling a request of type TRequest and returns the task that completes when it is handled
        /// </summary>
        protected abstract Task StartHandlingRequest(TRequest request);
    }
}
