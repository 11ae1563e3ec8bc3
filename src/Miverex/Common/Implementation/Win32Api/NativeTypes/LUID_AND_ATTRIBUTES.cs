/*
 * Pairs a LUID with a 32-bit attribute word in sequential layout. TOKEN_PRIVILEGE in
 * TokenAccessTypes.cs embeds this type as its single Privilege entry. The LUID takes 8 bytes and
 * Attributes sits at offset 8, so the struct is 12 bytes.
 */
namespace Miverex.Common.Implementation.Win32Api.NativeTypes
{
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    [SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "This is a Win32 API type")]
    [SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly", MessageId = "LUID", Justification = "This is a Win32 API type")]
    [SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly", MessageId = "ATTRIBUTES", Justification = "This is a Win32 API type")]
    [SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly", MessageId = "AND", Justification = "This is a Win32 API type")]
    [SuppressMessage("Microsoft.Naming", "CA1707:IdentifiersShouldNotContainUnderscores", Justification = "This is a Win32 API type")]
    public struct LUID_AND_ATTRIBUTES
    {
        /// <summary>
        /// Held by value, so its two 32-bit halves fill the first 8 bytes of this struct rather
        /// than being reached through a pointer.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Luid", Justification = "This is a Win32 API type")]
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a Win32 API interop struct; I can't change its layout")]
        public LUID Luid;
        /// <summary>
        /// Raw attribute bits for the LUID; no enum of values is declared here, so callers pass
        /// plain numbers.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a Win32 API interop struct; I can't change its layout")]
        public uint Attributes;
    }
}
