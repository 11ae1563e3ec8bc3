using System.Net;

namespace Miverex.Common.Contracts.Sockets
{
    /// <summary>
    /// A connected stream socket.
    /// </summary>
    public interface ISocket
    {
        EndPoint RemoteEndPoint { get; }

        /// <summary>Reads up to <paramref name="size"/> bytes; 0 when the peer has closed the connection.</summary>
        int Receive(byte[] buffer, int offset, int size);

        int Send(byte[] buffer, int offset, int size);
    }
}
