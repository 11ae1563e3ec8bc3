/*
 * Lays out one 16-byte extent entry as two 64-bit signed integers in sequential order, matching
 * the native extent record returned by retrieval-pointer queries.
 */
namespace Replay.Common.Implementation.Win32Api.NativeTypes
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;

    [SuppressMessage(
        "Microsoft.Performance",
        "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes",
        Justification = "This is a Win32 API type")]
    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
    public struct Extent
    {
        /// <summary>
        /// NextVcn comes first at offset 0; swapping the two fields would swap their offsets of 0
        /// and 8 bytes.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a Win32 API interop struct; I can't change its layout")]
        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Vcn", Justification = "Spelling is fine")]
        public Int64 NextVcn;

        /// <summary>
        /// Sits at offset 8, giving the struct its 16-byte size.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a Win32 API interop struct; I can't change its layout")]
        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Lcn", Justification = "Spelling is fine")]
        public Int64 Lcn;
    }
}
