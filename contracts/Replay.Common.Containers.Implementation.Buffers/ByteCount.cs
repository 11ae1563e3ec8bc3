/*
 * Formats a byte count by dividing by 1024 until the value drops below 1024 or the largest unit is
 * reached.
 */
using System.Globalization;

namespace Replay.Common.Containers.Implementation.Buffers
{
    /// <summary>
    /// Byte counts for people: "512 bytes", "1.5 KB", "4 GB" (units of 1024).
    /// </summary>
    public static class ByteCount
    {
        private static readonly string[] Units = { "KB", "MB", "GB", "TB", "PB", "EB" };

        public static string Format(ulong bytes)
        {
            if (bytes < 1024)
            {
                return string.Format(CultureInfo.InvariantCulture, "{0} bytes", bytes);
            }

            double value = bytes;
            // Counting starts at -1 so that the first division selects KB. Example: 1536 gives 1.5
            // and "1.5 KB". ulong.MaxValue gives "16 EB".
            int unit = -1;
            while (value >= 1024 && unit < Units.Length - 1)
            {
                value /= 1024;
                unit++;
            }

            // The "0.##" format shows at most two decimals and drops trailing zeros, so 2048 gives
            // "2 KB".
            return string.Format(CultureInfo.InvariantCulture, "{0:0.##} {1}", value, Units[unit]);
        }
    }
}
