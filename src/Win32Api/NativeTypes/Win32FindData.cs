/*
 * Receives one directory entry from FindFirstFile or FindNextFile in the native WIN32_FIND_DATAW
 * field order. The field order and the fixed-length Unicode strings must stay exactly as they are.
 */
namespace Replay.Common.Implementation.Win32Api.NativeTypes
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// WIN32_FIND_DATAW: one directory entry as FindFirstFile/FindNextFile return it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct Win32FindData
    {
        public FileAttributeFlags FileAttributes;

        public FILETIME CreationTime;

        public FILETIME LastAccessTime;

        public FILETIME LastWriteTime;

        /// <summary>
        /// The 64-bit file size is FileSizeHigh shifted left 32 bits plus FileSizeLow. For example,
        /// high 1 and low 16 give 4294967312.
        /// </summary>
        public uint FileSizeHigh;

        public uint FileSizeLow;

        public uint Reserved0;

        public uint Reserved1;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        public string FileName;

        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
        public string AlternateFileName;
    }
}
