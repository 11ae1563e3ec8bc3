/*
 * Holds a 64-bit timestamp split into two 32-bit halves, laid out as the native FILETIME so it can
 * cross Win32 calls. A C# struct without a StructLayout attribute is already sequential, so no
 * attribute is needed.
 */
namespace Replay.Common.Implementation.Win32Api.NativeTypes
{
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    /// Holds a system timestamp
    /// </summary>
    [SuppressMessage(
        "Microsoft.Naming",
        "CA1709:IdentifiersShouldBeCasedCorrectly",
        MessageId = "FILETIME",
        Justification = "It is correct")]
    [SuppressMessage(
        "Microsoft.Performance",
        "CA1815:OverrideEqualsAndOperatorEqualsOnValueTypes",
        Justification = "I am not going to compare it. Don't be so paranoid.")]
    [SuppressMessage(
        "Microsoft.StyleCop.CSharp.NamingRules",
        "SA1305:FieldNamesMustNotUseHungarianNotation",
        Justification = "Nothing in this file uses hungarian notation")]
    [SuppressMessage(
        "Microsoft.StyleCop.CSharp.NamingRules",
        "SA1307:AccessibleFieldsMustBeginWithUpperCaseLetter",
        Justification = "The field names come from unmanaged code")]
    public struct FILETIME
    {
        /// <summary>
        /// Low 32 bits. Combine them as ((ulong)dwHighDateTime &lt;&lt; 32) | dwLowDateTime; for
        /// example, high 1 and low 2 give 4294967298, and DateTime.FromFileTimeUtc can read that
        /// value as a long.
        /// </summary>
        [SuppressMessage(
            "Microsoft.Naming",
            "CA1704:IdentifiersShouldBeSpelledCorrectly",
            MessageId = "dw",
            Justification = "right")]
        [SuppressMessage(
            "Microsoft.Design",
            "CA1051:DoNotDeclareVisibleInstanceFields",
            Justification = "This is a Win32 API interop struct; I can't change its layout")]
        public uint dwLowDateTime;

        /// <summary>
        /// Two uint fields keep the struct at 4-byte alignment like the native type, whereas a
        /// single 64-bit field would raise it to 8 and shift offsets inside enclosing structs.
        /// </summary>
        [SuppressMessage(
            "Microsoft.Naming",
            "CA1704:IdentifiersShouldBeSpelledCorrectly",
            MessageId = "dw",
            Justification = "right")]
        [SuppressMessage(
            "Microsoft.Design",
            "CA1051:DoNotDeclareVisibleInstanceFields",
            Justification = "This is a Win32 API interop struct; I can't change its layout")]
        public uint dwHighDateTime;
    }
}
