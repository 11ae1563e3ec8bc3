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
            if (version == null || platformId != (byte)PlatformID.Win32NT)
            {
                return OperatingSystemFamily.Undefined;
            }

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
    }
}
