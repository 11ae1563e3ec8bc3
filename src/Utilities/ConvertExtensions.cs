namespace Replay.Common.Implementation.Utilities
{
    using System;
    using System.Globalization;

    /// <summary>
    /// Converts property and column values with the invariant culture. Null and DBNull give the
    /// type's default: an empty string, 0 or false.
    /// </summary>
    public static class ConvertExtensions
    {
        public static string ToInvariantString(this object value)
        {
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        public static int ToInt32(this object value)
        {
            return Convert.IsDBNull(value) ? 0 : Convert.ToInt32(value, CultureInfo.InvariantCulture);
        }

        public static ushort ToUInt16(this object value)
        {
            return Convert.IsDBNull(value) ? (ushort)0 : Convert.ToUInt16(value, CultureInfo.InvariantCulture);
        }

        public static long ToInt64(this object value)
        {
            return Convert.IsDBNull(value) ? 0 : Convert.ToInt64(value, CultureInfo.InvariantCulture);
        }

        public static bool ToBoolean(this object value)
        {
            return !Convert.IsDBNull(value) && Convert.ToBoolean(value, CultureInfo.InvariantCulture);
        }
    }
}
