using System;
using System.Runtime.InteropServices;

namespace Replay.Common.NativeWrapper.HashAlgorithms
{
    /// <summary>
    /// The product's native hashing (HashAlgorithms.dll): MD5, SHA-256 and CRC-32 digests of
    /// unmanaged memory, as plain P/Invoke calls. The lengths are the digest sizes in bytes; each
    /// Calculate call reads length bytes at buffer and writes hashLength bytes of the digest at
    /// result. Windows only, nothing here runs them.
    /// </summary>
    public static class HashAlgorithms
    {
        private const string Library = "HashAlgorithms.dll";

        [DllImport(Library)]
        public static extern uint GetMD5HashLength();

        [DllImport(Library)]
        public static extern uint GetSHA256HashLength();

        [DllImport(Library)]
        public static extern uint GetCRC32HashLength();

        [DllImport(Library)]
        public static extern void CalculateMD5Hash(IntPtr buffer, uint length, IntPtr result, uint hashLength);

        [DllImport(Library)]
        public static extern void CalculateSHA256Hash(IntPtr buffer, uint length, IntPtr result, uint hashLength);

        [DllImport(Library)]
        public static extern void CalculateCRC32Hash(IntPtr buffer, uint length, IntPtr result, uint hashLength);
    }
}
