/*
 * Answers questions about an OperatingSystemFamily value by comparing it with named members of the
 * enum, using exact matches and inclusive ranges. Each range relies on the order in which the enum
 * declares its members, so adding or moving a member between two range ends changes the results
 * here. The predicates build on each other: the three CentOS checks feed IsCentosBased, and
 * IsLinux feeds IsVistaOrNewer.
 */
using System;
using Replay.Common.Contracts.Utilities;

namespace Replay.Common.Contracts.Metadata.System
{
    /// <summary>
    /// Classifies <see cref="OperatingSystemFamily"/> values.
    /// </summary>
    public static class OperatingSystemFamilyExtensions
    {
        /// <summary>Linux or any Linux distribution.</summary>
        public static bool IsLinux(this OperatingSystemFamily family)
        {
            // Linux is matched alone, then through two inclusive ranges; a new distribution counts
            // only if it is declared inside one of these ranges.
            return family == OperatingSystemFamily.Linux || (family >= OperatingSystemFamily.Debian6 && family <= OperatingSystemFamily.CentOS9)
                || (family >= OperatingSystemFamily.LinuxKernel2_4 && family <= OperatingSystemFamily.Sles12x);
        }

        /// <summary>Windows Vista, Server 2008 or any later Windows family.</summary>
        public static bool IsVistaOrNewer(this OperatingSystemFamily family)
        {
            // Any value declared at or after WindowsVista passes unless IsLinux claims it, so a
            // Linux member declared later still yields false.
            return family >= OperatingSystemFamily.WindowsVista && !family.IsLinux();
        }

        /// <summary>Any Windows family, Windows 3.1 to the newest.</summary>
        public static bool IsWindows(this OperatingSystemFamily family)
        {
            // The Windows members sit in two ranges plus two members outside them, Windows2003R2
            // and WindowsHCI, which are listed singly.
            return (family >= OperatingSystemFamily.MicrosoftWindows31 && family <= OperatingSystemFamily.Windows10_v2)
                || family == OperatingSystemFamily.Windows2003R2 || family == OperatingSystemFamily.WindowsHCI
                || (family >= OperatingSystemFamily.Windows80 && family <= OperatingSystemFamily.WindowsInsiderServer);
        }

        /// <summary>Windows XP, XP x64 and Server 2003 (R2): the NT 5.1/5.2 kernels.</summary>
        public static bool IsWindowsXPFamily(this OperatingSystemFamily family)
        {
            return family == OperatingSystemFamily.WindowsXP || family == OperatingSystemFamily.WindowsXPx64
                || family == OperatingSystemFamily.WindowsServer2003 || family == OperatingSystemFamily.Windows2003R2;
        }

        /// <summary>Any Ubuntu release (and Mint on Ubuntu).</summary>
        public static bool IsUbuntu(this OperatingSystemFamily family)
        {
            // There are two inclusive Ubuntu ranges; a value between them matches neither.
            return (family >= OperatingSystemFamily.Ubuntu10 && family <= OperatingSystemFamily.UbuntuLatest)
                || (family >= OperatingSystemFamily.Ubuntu && family <= OperatingSystemFamily.UbuntuServer22);
        }

        public static string GetDescription(this OperatingSystemFamily family)
        {
            // The cast to Enum keeps this call from binding to this same method, which takes only
            // OperatingSystemFamily and would otherwise recurse.
            return ((Enum)family).GetDescription();
        }

        public static bool IsOpensuseBased(this OperatingSystemFamily family)
        {
            return family >= OperatingSystemFamily.OpenSUSE10 && family <= OperatingSystemFamily.OpenSUSE153;
        }

        public static bool IsCentosBased(this OperatingSystemFamily family)
        {
            // Only CentOS7, CentOS8 and CentOS9 match, because each helper below is an exact
            // comparison.
            return family.IsCentos7Based() || family.IsCentos8Based() || family.IsCentos9Based();
        }

        public static bool IsCentos7Based(this OperatingSystemFamily family)
        {
            return family == OperatingSystemFamily.CentOS7;
        }

        public static bool IsCentos8Based(this OperatingSystemFamily family)
        {
            return family == OperatingSystemFamily.CentOS8;
        }

        public static bool IsCentos9Based(this OperatingSystemFamily family)
        {
            return family == OperatingSystemFamily.CentOS9;
        }
    }
}
