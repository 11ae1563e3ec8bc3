/*
 * Declares a sequential struct of two 32-bit halves, 8 bytes in all, with LowPart first.
 * LUID_AND_ATTRIBUTES embeds it by value.
 */
namespace Miverex.Common.Implementation.Win32Api.NativeTypes
{
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    [SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "This is a Win32 API type")]
    [SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly", MessageId = "LUID", Justification = "This is a Win32 API type")]
    public struct LUID
    {
        /// <summary>
        /// Field order sets the native layout: if LowPart and HighPart were swapped, each would
        /// receive the other half.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a Win32 API interop struct; I can't change its layout")]
        public uint LowPart;
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "This is a Win32 API interop struct; I can't change its layout")]
        public uint HighPart;
    }
}
