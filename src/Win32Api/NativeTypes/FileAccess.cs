/*
 * Repeats the four generic-right bits of AccessMask, with identical values, as a separate uint
 * flags enum.
 */
namespace Replay.Common.Implementation.Win32Api.NativeTypes
{
    using System;
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    /// Describes access rights set for objects.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1028:EnumStorageShouldBeInt32", Justification = "That doesn't work here")]
    [Flags]
    public enum FileAccess : uint
    {
        /// <summary>
        /// Top bit; representable only because the storage type is uint.
        /// </summary>
        GenericRead = 0x80000000,

        GenericWrite = 0x40000000,

        GenericExecute = 0x20000000,

        GenericAll = 0x10000000,
    }
}
