/*
 * Defines service control manager access rights as a uint flags enum, from single rights up to
 * composite generic masks.
 */
namespace Miverex.Common.Implementation.Win32Api.NativeTypes
{
    using System;
    using System.Diagnostics.CodeAnalysis;

    [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Scm", Justification = "Windows.h, asshole")]
    [SuppressMessage("Microsoft.Naming", "CA1714:FlagsEnumsShouldHavePluralNames", Justification = "Windows.h, asshole")]
    [SuppressMessage("Microsoft.Usage", "CA2217:DoNotMarkEnumsWithFlags", Justification = "Windows.h, asshole")]
    [Flags]
    [SuppressMessage("Microsoft.Design", "CA1028:EnumStorageShouldBeInt32", Justification = "That doesn't work here")]
    public enum ScmAccessMask : uint
    {
        Connect = 0x0001,
        CreateService = 0x0002,
        EnumerateService = 0x0004,
        Lock = 0x0008,
        QueryLockStatus = 0x0010,
        ModifyBootConfig = 0x0020,
        /// <summary>
        /// The low bits 0x3F hold all six specific rights 0x01 through 0x20; GenericAll reuses this
        /// value.
        /// </summary>
        AllAccess = 0xF003F,
        /// <summary>
        /// Each generic mask ORs the shared bit 0x00020000 with two specific rights; for example,
        /// 0x20000 | 0x4 | 0x10 = 0x20014.
        /// </summary>
        GenericRead = 0x00020000 | EnumerateService | QueryLockStatus,
        GenericWrite = 0x00020000 | CreateService | ModifyBootConfig,
        GenericExecute = 0x00020000 | Connect | Lock,
        GenericAll = AllAccess,
    }
}
