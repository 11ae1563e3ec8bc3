using System;

namespace Miverex.Common.Contracts.Sockets
{
    /// <summary>
    /// The peer closed the connection before a whole message was read.
    /// </summary>
    [Serializable]
    public class SocketConnectionClosedException : Exception
    {
        public SocketConnectionClosedException(string message)
            : base(message)
        {
        }
    }
}
