/*
 * Tests the request/response socket connection handler through AddHandler, which answers each
 * AddRequest by sending the 4-byte sum of its two numbers. Connect builds a real loopback TCP
 * pair; the server side is wrapped in SocketAdapter for the handler, and Ask plays the client,
 * writing two ints as 8 bytes and reading a 4-byte answer. The tests wait on the handler's
 * completion task and check that it ends when the peer closes or resets the connection, and faults
 * when initialization fails or Receive throws. A Moq ISocket stands in for the network in the last
 * test.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Miverex.Common.Containers.Contracts.Buffers;
using Miverex.Common.Contracts.Sockets;
using Miverex.Common.Implementation.Sockets;
using Moq;
using Xunit;

namespace Replay.Common.Implementation.Tests.Sockets
{
    public class RequestResponseSocketConnectionHandlerTests
    {
        /// <summary>
        /// Ask writes A then B as 4 bytes each, and the tests expect the handler to answer with
        /// their sum.
        /// </summary>
        public struct AddRequest
        {
            public int A;
            public int B;
        }

        /// <summary>Answers each request with the 4-byte sum of its two numbers.</summary>
        private sealed class AddHandler : RequestResponseSocketConnectionHandler<AddRequest>
        {
            /// <summary>
            /// Null when the constructor gets no initialization task; handed back as is from
            /// StartInitializingConnection.
            /// </summary>
            private readonly Task _initialization;

            public AddHandler(ISocket socket, Task initialization = null)
                : base(Mock.Of<IBufferAllocator<byte>>(), CancellationToken.None, socket)
            {
                _initialization = initialization;
            }

            /// <summary>
            /// Exposes the base class's TaskCompletionSource task, which the tests wait on to see
            /// how the connection ended.
            /// </summary>
            public Task Completion => TaskCompletionSource.Task;

            protected override Task StartInitializingConnection() => _initialization;

            protected override Task StartHandlingRequest(AddRequest request)
            {
                // Sends the sum on a pool thread; for A=40 and B=-41 it sends the 4 bytes of -1.
                return Task.Run(() => Socket.Send(BitConverter.GetBytes(request.A + request.B), 0, 4));
            }
        }

        private sealed class SocketAdapter : ISocket
        {
            private readonly Socket _socket;

            public SocketAdapter(Socket socket)
            {
                _socket = socket;
                // Kept from the start: Mono's Socket.RemoteEndPoint throws once the peer reset.
                RemoteEndPoint = socket.RemoteEndPoint;
            }

            public EndPoint RemoteEndPoint { get; }

            public int Receive(byte[] buffer, int offset, int size) => _socket.Receive(buffer, offset, size, SocketFlags.None);

            public int Send(byte[] buffer, int offset, int size) => _socket.Send(buffer, offset, size, SocketFlags.None);
        }

        /// <summary>
        /// Port 0 lets the system choose a free port; the listener stops after one accept because
        /// each connection needs only one server socket, and the accepted socket stays open.
        /// </summary>
        private static void Connect(out TcpClient client, out Socket server)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            client = new TcpClient();
            client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            server = listener.AcceptSocket();
            listener.Stop();
        }

        private static int Ask(NetworkStream stream, int a, int b)
        {
            var request = new byte[8];
            BitConverter.GetBytes(a).CopyTo(request, 0);
            BitConverter.GetBytes(b).CopyTo(request, 4);
            stream.Write(request, 0, 8);
            var answer = new byte[4];
            // Read may return fewer bytes than asked, so it loops until all four answer bytes have
            // arrived.
            for (int read = 0; read < 4; read += stream.Read(answer, read, 4 - read))
            {
            }

            // Decoded with the same BitConverter byte order used to write the request.
            return BitConverter.ToInt32(answer, 0);
        }

        [Fact]
        public void AnswersEachRequestInTurnAndCompletesWhenThePeerCloses()
        {
            Connect(out TcpClient client, out Socket server);
            using (server)
            {
                // Initialization is a 50 ms delay, so the first request may arrive while it is
                // still pending.
                var handler = new AddHandler(new SocketAdapter(server), Task.Delay(50));
                handler.StartHandlingConnection();
                // Disposing the client closes the connection normally, which the handler must
                // treat as the end of the connection.
                using (client)
                {
                    Assert.Equal(5, Ask(client.GetStream(), 2, 3));
                    Assert.Equal(-1, Ask(client.GetStream(), 40, -41));
                }

                // Completion must finish within 10 seconds and without a fault.
                Assert.True(handler.Completion.Wait(10000));
                Assert.Equal(TaskStatus.RanToCompletion, handler.Completion.Status);
            }
        }

        [Fact]
        public void EndsQuietlyOnAResetAndFailsWithAFailedInitialization()
        {
            Connect(out TcpClient client, out Socket server);
            using (server)
            {
                var handler = new AddHandler(new SocketAdapter(server));
                handler.StartHandlingConnection();
                Assert.Equal(7, Ask(client.GetStream(), 3, 4));
                // A linger of zero seconds makes Close reset the connection instead of closing it
                // gracefully.
                client.Client.LingerState = new LingerOption(true, 0);
                client.Close();

                // Wait would throw if Completion faulted, so finishing here shows the reset ended
                // the handler without an error.
                Assert.True(handler.Completion.Wait(10000));
            }

            Connect(out client, out server);
            using (client)
            using (server)
            {
                // An already-faulted initialization task.
                var handler = new AddHandler(new SocketAdapter(server), Task.FromException(new InvalidOperationException("set-up failed")));
                handler.StartHandlingConnection();

                // Wait rethrows the fault wrapped in an AggregateException.
                var failure = Assert.Throws<AggregateException>(() => handler.Completion.Wait(10000));
                Assert.IsType<InvalidOperationException>(failure.InnerException);
            }
        }

        [Fact]
        public void FailsWhenReadingARequestThrowsUnexpectedly()
        {
            var socket = new Mock<ISocket>();
            // Every Receive throws, so reading the very first request fails.
            socket.Setup(s => s.Receive(It.IsAny<byte[]>(), It.IsAny<int>(), It.IsAny<int>())).Throws(new InvalidOperationException("broken"));
            var handler = new AddHandler(socket.Object);
            handler.StartHandlingConnection();

            var failure = Assert.Throws<AggregateException>(() => handler.Completion.Wait(10000));
            Assert.IsType<InvalidOperationException>(failure.InnerException);
        }
    }
}
