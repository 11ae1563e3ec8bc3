/*
 * Groups three interop types: TokenType, TOKEN_PRIVILEGE and the flags enum TransmitFileOptions.
 * TOKEN_PRIVILEGE holds one privilege entry in sequential layout. PrivilegeCount sits at 0 and the
 * embedded LUID_AND_ATTRIBUTES at 4, for 16 bytes in all.
 */
namespace Miverex.Common.Implementation.Win32Api.NativeTypes
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;

    // http://msdn.microsoft.com/en-us/library/windows/desktop/aa374905%28v=vs.85%29.aspx
    [SuppressMessage("Microsoft.Design", "CA1008:EnumsShouldHaveZeroValue", Justification = "This is a Win32 API type; I can't add members")]
    public enum TokenType
    {
        /// <summary>
        /// No member is 0, so default(TokenType) is not a named value.
        /// </summary>
        Primary = 1,

        Impersonation = 2,
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    [SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "This is a Win32 API type")]
    [SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly", MessageId = "TOKEN", Justification = "This is a Win32 API type")]
    [SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly", MessageId = "PRIVILEGE", Justification = "This is a Win32 API type")]
    [SuppressMessage("Microsoft.Naming", "CA1707:IdentifiersShouldNotContainUnderscores", Justification = "This is a Win32 API type")]
    public struct TOKEN_PRIVILEGE
    {
        /// <summary>
        /// Only one Privilege slot is declared inline, so a count above 1 would describe entries
        /// past the end of this struct.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a Win32 API interop struct; I can't change its layout")]
        public uint PrivilegeCount;
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a Win32 API interop struct; I can't change its layout")]
        public LUID_AND_ATTRIBUTES Privilege;
    }

    [SuppressMessage("Microsoft.Design", "CA1008:EnumsShouldHaveZeroValue", Justification = "This is a Win32 API type")]
    [Flags]
    public enum TransmitFileOptions
    {
        /// <summary>
        /// Zero is not a bit, and HasFlag(0) is true for any value, so test for it with ==.
        /// </summary>
        UseDefaultWorkerThread = 0,
        /// <summary>
        /// Members are not listed in value order. Their bits are 0x01, 0x02, 0x04, 0x10 and 0x20,
        /// all distinct, so any set of them can be ORed.
        /// </summary>
        Disconnect = 0x01,
        ReuseSocket = 0x02,
        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Apc", Justification = "This is a Win32 API type")]
        UseKernelApc = 0x20,
        UseSystemThread = 0x10,
        WriteBehind = 0x04,
    }
}
