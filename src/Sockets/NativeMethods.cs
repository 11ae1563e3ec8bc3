namespace Replay.Common.Implementation.Sockets
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>Native socket methods.</summary>
    internal static class NativeMethods
    {
        /// <summary>The Windows API method, send.</summary>
        /// <param name="socketHandle">The connected socket.</param>
        /// <param name="buffer">The data to send.</param>
        /// <param name="length">The length of the data.</param>
        /// <param name="flags">Send flags.</param>
        /// <returns>Number of bytes sent.</returns>
        [DllImport("Ws2_32.dll", EntryPoint = "send")]
        public static extern int Send(System.IntPtr socketHandle, System.IntPtr buffer, int length, int flags);

        /// <summary>The Windows API method, recv.</summary>
        /// <param name="socketHandle">The connected socket.</param>
        /// <param name="buffer">The buffer to receive into.</param>
        /// <param name="length">The length of the buffer.</param>
        /// <param name="flags">Receive flags.</param>
        /// <returns>Number of bytes received.</returns>
        [DllImport("Ws2_32.dll", EntryPoint = "recv")]
        public static extern int Receive(IntPtr socketHandle, IntPtr buffer, int length, int flags);

        /// <summary>The Windows API method, WSAGetLastError.</summary>
        /// <returns>The last error.</returns>
        [DllImport("Ws2_32.dll", EntryPoint = "WSAGetLastError")]
        public static extern int WSAGetLastError();
    }
}
