/*
 * Declares a struct for native calls with two 32-bit fields and one 64-bit field, in sequential
 * layout. Pack = 4 caps field alignment at four bytes. Status sits at offset 0, Pointer at 4 and
 * Information at 8, for 16 bytes in all.
 */
namespace Miverex.Common.Implementation.Win32Api.NativeTypes
{
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.InteropServices;

    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    [SuppressMessage("Microsoft.Performance", "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes", Justification = "No need")]
    public struct IOStatusBlock
    {
        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "Native type")]
        public uint Status;

        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "Native type")]
        public uint Pointer;

        [SuppressMessage("Microsoft.Design", "CA1051:DoNotDeclareVisibleInstanceFields", Justification = "Native type")]
        public ulong Information;
    }
}
