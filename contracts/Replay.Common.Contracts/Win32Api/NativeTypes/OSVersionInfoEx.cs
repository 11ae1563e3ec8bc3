/*
 * Buffer that the OS version query fills with the version, build, service pack, suite and product
 * type.
 */
namespace Replay.Common.Contracts.Win32Api.NativeTypes
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// OSVERSIONINFOEXW (284 bytes); dwOSVersionInfoSize must hold the size before the call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct OSVersionInfoEx
    {
        /// <summary>
        /// Set this to the marshaled size of the struct, Marshal.SizeOf, which is 284 bytes.
        /// </summary>
        public uint dwOSVersionInfoSize;
        public uint dwMajorVersion;
        public uint dwMinorVersion;
        public uint dwBuildNumber;
        public PlatformId dwPlatformId;

        /// <summary>
        /// Held inline as 128 UTF-16 characters, not as a pointer, so the 256 bytes count toward
        /// the 284.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string szCSDVersion;

        public ushort wServicePackMajor;
        public ushort wServicePackMinor;
        public ushort wSuiteMask;
        public ProductType wProductType;
        public byte wReserved;
    }
}
