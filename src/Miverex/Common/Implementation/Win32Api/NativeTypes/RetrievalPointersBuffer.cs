/*
 * Maps the head of a native buffer: a 32-bit extent count followed by a 64-bit StartingVcn. Extent
 * entries announced by a nonzero count are not fields of this struct.
 */
namespace Miverex.Common.Implementation.Win32Api.NativeTypes
{
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    [SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "This is a Win32 API type")]
    public struct RetrievalPointersBuffer
    {
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a Win32 API interop struct; I can't change its layout")]
        public uint ExtentCount;

        /// <summary>
        /// Sequential layout aligns this 64-bit field to 8 bytes. It therefore sits at offset 8,
        /// after four padding bytes, and the struct is 16 bytes.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a Win32 API interop struct; I can't change its layout")]
        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Vcn", Justification = "Spelling is fine")]
        public long StartingVcn;
    }
}
