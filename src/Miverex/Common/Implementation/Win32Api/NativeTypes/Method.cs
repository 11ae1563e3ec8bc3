/*
 * Lists the four values of a two-bit transfer-method field of an I/O control code.
 */
namespace Miverex.Common.Implementation.Win32Api.NativeTypes
{
    using System;
    using System.Diagnostics.CodeAnalysis;

    [SuppressMessage("Microsoft.Naming", "CA1714:FlagsEnumsShouldHavePluralNames", Justification = "No")]
    [SuppressMessage("Microsoft.Design", "CA1008:EnumsShouldHaveZeroValue", Justification = "No")]
    [SuppressMessage("Microsoft.Design", "CA1028:EnumStorageShouldBeInt32", Justification = "It's not possible")]
    [Flags]
    public enum Method : uint
    {
        /// <summary>
        /// Buffered is zero, so under [Flags] HasFlag(Buffered) is true for any value; compare with
        /// == instead.
        /// </summary>
        Buffered = 0,
        [SuppressMessage("Microsoft.Naming", "CA1702:CompoundWordsShouldBeCasedCorrectly", MessageId = "InDirect", Justification = "No")]
        InDirect = 1,
        OutDirect = 2,
        /// <summary>
        /// 3 is InDirect | OutDirect, so the four members cover every value a two-bit field can
        /// hold.
        /// </summary>
        Neither = 3,
    }
}
