/*
 * Maps two kinds of operating system description to an OperatingSystemFamily: a kernel version
 * with its platform id, or a guest's free-text full name. The first packs major and minor into one
 * number and switches on it. The second searches the name for known release strings in a fixed
 * order. Neither keeps state, and neither throws on null input.
 */
using System;
using Replay.Common.Contracts.Metadata.System;

namespace Replay.Common.Contracts.Utilities.Converters
{
    /// <summary>
    /// Maps operating system versions to <see cref="OperatingSystemFamily"/>.
    /// </summary>
    public static class OperatingSystemFamilyConverter
    {
        /// <summary>
        /// The family of a Windows NT kernel version (<see cref="PlatformID.Win32NT"/>), named by
        /// its workstation release: 5.0 Windows 2000, 5.1 XP, 5.2 Server 2003, 6.0 Vista, 6.1 7,
        /// 6.2 8, 6.3 8.1, 10.0 10; other versions give Unknown, other platforms Undefined.
        /// </summary>
        public static OperatingSystemFamily ToOperatingSystemFamilyType(Version version, byte platformId)
        {
            // Undefined marks input that is not an NT version at all; Unknown is kept for NT
            // versions outside the table.
            if (version == null || platformId != (byte)PlatformID.Win32NT)
            {
                return OperatingSystemFamily.Undefined;
            }

            // Gives one key per release, e.g. 6.1 gives 61 and 10.0 gives 100.
            switch (version.Major * 10 + version.Minor)
            {
                case 50:
                    return OperatingSystemFamily.Windows2000;
                case 51:
                    return OperatingSystemFamily.WindowsXP;
                case 52:
                    return OperatingSystemFamily.WindowsServer2003;
                case 60:
                    return OperatingSystemFamily.WindowsVista;
                case 61:
                    return OperatingSystemFamily.Windows7;
                case 62:
                    return OperatingSystemFamily.Windows8;
                case 63:
                    return OperatingSystemFamily.Windows8_1;
                case 100:
                    return OperatingSystemFamily.Windows10;
                default:
                    return OperatingSystemFamily.Unknown;
            }
        }

        /// <summary>
        /// The family a guest's full name (e.g. "Microsoft Windows Server 2016 (64-bit)") names;
        /// Unknown for a name not recognised.
        /// </summary>
        public static OperatingSystemFamily ToOperatingSystemFamilyType(string guestFullName)
        {
            // Null is read as an empty name, which passes every test below and gives Unknown.
            string name = guestFullName ?? string.Empty;
            // A name mentioning Windows is settled in this branch and never reaches the Linux
            // test.
            if (name.IndexOf("Windows", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // The two arrays are parallel, index for index. Longer releases come first because
                // matching is by substring, e.g. "Windows 8.1" also contains "Windows 8".
                string[] releases = { "Server 2022", "Server 2019", "Server 2016", "Server 2012 R2", "Server 2012", "Server 2008 R2", "Server 2008", "Server 2003", "10", "8.1", "8", "7", "Vista", "XP", "2000" };
                OperatingSystemFamily[] families =
                {
                    OperatingSystemFamily.WindowsServer2022, OperatingSystemFamily.WindowsServer2019, OperatingSystemFamily.WindowsServer2016,
                    OperatingSystemFamily.WindowsServer2012R2, OperatingSystemFamily.WindowsServer2012, OperatingSystemFamily.WindowsServer2008R2,
                    OperatingSystemFamily.WindowsServer2008, OperatingSystemFamily.WindowsServer2003, OperatingSystemFamily.Windows10,
                    OperatingSystemFamily.Windows8_1, OperatingSystemFamily.Windows8, OperatingSystemFamily.Windows7, OperatingSystemFamily.WindowsVista,
                    OperatingSystemFamily.WindowsXP, OperatingSystemFamily.Windows2000
                };
                for (int i = 0; i < releases.Length; i++)
                {
                    // Prefixing "Windows " keeps short releases such as "7" or "8" from matching a
                    // digit elsewhere in the name.
                    if (name.IndexOf("Windows " + releases[i], StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        return families[i];
                    }
                }

                return OperatingSystemFamily.Unknown;
            }

            // Ubuntu is tested first, so "Ubuntu Linux (64-bit)" gives Ubuntu; any other name
            // containing Linux gives LinuxKernel3.
            return name.IndexOf("Linux", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("Ubuntu", StringComparison.OrdinalIgnoreCase) >= 0
                ? (name.IndexOf("Ubuntu", StringComparison.OrdinalIgnoreCase) >= 0 ? OperatingSystemFamily.Ubuntu : OperatingSystemFamily.LinuxKernel3)
                : OperatingSystemFamily.Unknown;
        }
    }
}
