using System;
using Replay.Common.Contracts.Utilities;

namespace Replay.Common.Contracts.Metadata.System
{
    /// <summary>
    /// Which kind of system a family is.
    /// </summary>
    public static class OperatingSystemFamilyExtensions
    {
        public static bool IsWindows(this OperatingSystemFamily family)
        {
            return (family >= OperatingSystemFamily.Windows2000 && family <= OperatingSystemFamily.WindowsServer2022)
                || (family >= OperatingSystemFamily.WindowsServer2003R2 && family <= OperatingSystemFamily.WindowsInsiderServer);
        }

        /// <summary>Windows XP and Server 2003 (NT 5.1 and 5.2).</summary>
        public static bool IsWindowsXPFamily(this OperatingSystemFamily family)
        {
            return family == OperatingSystemFamily.WindowsXP || family == OperatingSystemFamily.WindowsXPx64
                || family == OperatingSystemFamily.WindowsServer2003 || family == OperatingSystemFamily.WindowsServer2003R2;
        }

        public static bool IsLinux(this OperatingSystemFamily family)
        {
            return family >= OperatingSystemFamily.LinuxKernel2_4 && family <= OperatingSystemFamily.Sles12x;
        }

        public static bool IsUbuntu(this OperatingSystemFamily family)
        {
            return family >= OperatingSystemFamily.Ubuntu && family <= OperatingSystemFamily.UbuntuServer22;
        }

        public static string GetDescription(this OperatingSystemFamily family)
        {
            return ((Enum)family).GetDescription();
        }
    }
}
