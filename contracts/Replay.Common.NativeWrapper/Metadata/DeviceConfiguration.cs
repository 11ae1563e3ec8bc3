using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace Replay.Common.NativeWrapper.Metadata
{
    /// <summary>
    /// The disks and volume devices of the machine, as the object manager names them. The names
    /// come from the DOS device list (kernel32 QueryDosDevice with no name): its PhysicalDriveN and
    /// HarddiskVolumeN links, in number order.
    /// </summary>
    public static class DeviceConfiguration
    {
        private static readonly Regex PhysicalDrive = new Regex(@"^PhysicalDrive(\d+)$", RegexOptions.IgnoreCase);
        private static readonly Regex HarddiskVolume = new Regex(@"^HarddiskVolume(\d+)$", RegexOptions.IgnoreCase);

        /// <summary>
        /// The DOS device names the lists are made from; null (the default) asks QueryDosDevice. A
        /// host with no kernel32 (a test) gives its own.
        /// </summary>
        public static Func<IEnumerable<string>> DosDeviceNames { get; set; }

        /// <summary>The disks as \\.\PhysicalDriveN.</summary>
        public static List<string> EnumPhysicalDisks()
        {
            return Select(PhysicalDrive, @"\\.\{0}");
        }

        /// <summary>The volume devices as \\?\GLOBALROOT\Device\HarddiskVolumeN\.</summary>
        public static List<string> EnumHarddiskVolumes()
        {
            return Select(HarddiskVolume, @"\\?\GLOBALROOT\Device\{0}\");
        }

        private static List<string> Select(Regex pattern, string format)
        {
            return (DosDeviceNames ?? QueryDosDeviceNames)()
                .Select(name => pattern.Match(name))
                .Where(match => match.Success)
                .OrderBy(match => ulong.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture))
                .Select(match => string.Format(CultureInfo.InvariantCulture, format, match.Value))
                .Distinct()
                .ToList();
        }

        private static IEnumerable<string> QueryDosDeviceNames()
        {
            const int ErrorInsufficientBuffer = 122;
            for (int size = 64 * 1024; ; size *= 2)
            {
                var buffer = new char[size];
                int length = QueryDosDevice(null, buffer, buffer.Length);
                if (length != 0)
                {
                    return new string(buffer, 0, length).Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
                }

                int error = Marshal.GetLastWin32Error();
                if (error != ErrorInsufficientBuffer)
                {
                    throw new Win32Exception(error);
                }
            }
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "QueryDosDeviceW", SetLastError = true)]
        private static extern int QueryDosDevice(string deviceName, [Out] char[] targetPath, int max);
    }
}
