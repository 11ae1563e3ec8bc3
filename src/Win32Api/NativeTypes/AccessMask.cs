/*
 * Defines Windows access-mask bits as a uint flags enum. The low 16 bits hold object-specific
 * rights and the next bits hold standard rights. Higher bits hold system-security and
 * maximum-allowed, and the top nibble holds the four generic rights.
 */
namespace Replay.Common.Implementation.Win32Api.NativeTypes
{
    using System;
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    /// Describes access rights.
    /// </summary>
    [SuppressMessage("Microsoft.Naming", "CA1714:FlagsEnumsShouldHavePluralNames", Justification = "Windows.h knows better than you")]
    [SuppressMessage("Microsoft.Usage", "CA2217:DoNotMarkEnumsWithFlags", Justification = "I don't care; that's how it's defined in the Windows headers")]
    [SuppressMessage("Microsoft.Design", "CA1028:EnumStorageShouldBeInt32", Justification = "That doesn't work here")]
    [Flags]
    public enum AccessMask : uint
    {
        Delete = 0x00010000,

        ReadControl = 0x00020000,

        [SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly", MessageId = "DAC", Justification = "It's fine this way")]
        WriteDAC = 0x00040000,

        WriteOwner = 0x00080000,

        Synchronize = 0x00100000,

        /// <summary>
        /// Equals Delete | ReadControl | WriteDAC | WriteOwner: 0x10000 + 0x20000 + 0x40000 +
        /// 0x80000 = 0xF0000.
        /// </summary>
        StandardRightsRequired = 0x000F0000,

        /// <summary>
        /// StandardRightsRead, StandardRightsWrite and StandardRightsExecute all share
        /// ReadControl's value, so formatting or parsing cannot tell them apart.
        /// </summary>
        StandardRightsRead = ReadControl,

        StandardRightsWrite = ReadControl,

        StandardRightsExecute = ReadControl,

        /// <summary>
        /// StandardRightsRequired plus Synchronize: 0xF0000 | 0x100000 = 0x1F0000.
        /// </summary>
        StandardRightsAll = 0x001F0000,

        SpecificRightsAll = 0x0000FFFF,

        AccessSystemSecurity = 0x01000000,

        MaximumAllowed = 0x02000000,

        /// <summary>
        /// This literal is a valid member value only because the enum's storage is uint; with int
        /// storage it would not convert without an unchecked cast.
        /// </summary>
        GenericRead = 0x80000000,

        GenericWrite = 0x40000000,

        GenericExecute = 0x20000000,

        GenericAll = 0x10000000,

        /// <summary>
        /// Desktop and window-station rights reuse the same low bits, so 0x1 is both
        /// DesktopReadObjects and WindowsStationEnumDesktops. A mask's meaning depends on the
        /// object it is applied to, and ToString may name either member.
        /// </summary>
        DesktopReadObjects = 0x00000001,

        DesktopCreateWindow = 0x00000002,

        DesktopCreateMenu = 0x00000004,

        DesktopHookControl = 0x00000008,

        DesktopJournalRecord = 0x00000010,

        DesktopJournalPlayback = 0x00000020,

        DesktopEnumerate = 0x00000040,

        DesktopWriteObjects = 0x00000080,

        DesktopSwitchDesktop = 0x00000100,

        WindowsStationEnumDesktops = 0x00000001,

        WindowsStationReadAttributes = 0x00000002,

        WindowsStationAccessClipboard = 0x00000004,

        WindowsStationCreateDesktop = 0x00000008,

        WindowsStationWriteAttributes = 0x00000010,

        WindowsStationAccessGlobalAtoms = 0x00000020,

        WindowsStationExitWindows = 0x00000040,

        WindowsStationEnumerate = 0x00000100,

        WindowsStationReadScreen = 0x00000200,
    }
}
