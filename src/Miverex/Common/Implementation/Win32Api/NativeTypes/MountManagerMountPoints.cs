/*
 * Describes a list of mount points in native memory. MountManagerMountPoints is the header, with a
 * total Size and a count. Each MountManagerMountPoint entry holds offset and length pairs for
 * three names instead of the strings themselves. A caller resolves each name by reading its length
 * starting at its offset.
 */
namespace Miverex.Common.Implementation.Win32Api.NativeTypes
{
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;

    [SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "This is for P/Invoke only; I'll never need these")]
    [StructLayout(LayoutKind.Explicit)]
    public struct MountManagerMountPoint
    {
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a Win32 API interop struct; I can't change its layout")]
        [FieldOffset(0)]
        public uint SymbolicLinkNameOffset;

        /// <summary>
        /// Each 16-bit length is followed by two bytes of padding, because FieldOffset puts the
        /// next offset 4 bytes later. With 4-byte alignment each entry is 24 bytes.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a Win32 API interop struct; I can't change its layout")]
        [FieldOffset(4)]
        public ushort SymbolicLinkNameLength;

        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a Win32 API interop struct; I can't change its layout")]
        [FieldOffset(8)]
        public uint UniqueIdOffset;

        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a Win32 API interop struct; I can't change its layout")]
        [FieldOffset(12)]
        public ushort UniqueIdLength;

        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a Win32 API interop struct; I can't change its layout")]
        [FieldOffset(16)]
        public uint DeviceNameOffset;

        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a Win32 API interop struct; I can't change its layout")]
        [FieldOffset(20)]
        public ushort DeviceNameLength;
    }

    /// <summary>
    /// With no StructLayout attribute the C# default of sequential applies, so Size is at 0 and
    /// NumberOfMountPoints at 4. Any entries lie in memory past these 8 bytes.
    /// </summary>
    [SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "This is for P/Invoke only; I'll never need these")]
    public struct MountManagerMountPoints
    {
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a Win32 API interop struct; I can't change its layout")]
        public uint Size;

        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a Win32 API interop struct; I can't change its layout")]
        public uint NumberOfMountPoints;
    }
}
