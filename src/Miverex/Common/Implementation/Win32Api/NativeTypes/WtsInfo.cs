/*
 * Mirrors a session record: connection state, session id, traffic counters, three fixed-width name
 * buffers and five 64-bit times. With CharSet.Unicode each ByValTStr field becomes an inline
 * UTF-16 array of SizeConst characters. WinStationName therefore takes 64 bytes.
 */
namespace Miverex.Common.Implementation.Win32Api.NativeTypes
{
    using System.Runtime.InteropServices;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct WtsInfo
    {
        public WtsConnecstateClass State;
        public int SessionId;
        public int IncomingBytes;
        public int OutgoingBytes;
        public int IncomingFrames;
        public int OutgoingFrames;
        public int IncomingCompressedBytes;
        public int OutgoingCompressedBytes;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string WinStationName;
        /// <summary>
        /// SizeConst includes the terminating null, so Domain keeps at most 16 visible characters
        /// and UserName at most 20.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 17)]
        public string Domain;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 21)]
        public string UserName;
        [MarshalAs(UnmanagedType.I8)]
        public long ConnectTime;
        [MarshalAs(UnmanagedType.I8)]
        public long DisconnectTime;
        [MarshalAs(UnmanagedType.I8)]
        public long LastInputTime;
        [MarshalAs(UnmanagedType.I8)]
        public long LogonTime;
        [MarshalAs(UnmanagedType.I8)]
        public long CurrentTime;
    }
}
