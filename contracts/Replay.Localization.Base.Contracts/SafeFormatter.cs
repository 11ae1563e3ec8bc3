using System;

namespace Replay.Localization.Base.Contracts
{
    /// <summary>
    /// Formats a localized message without throwing: a translation whose placeholders do not fit
    /// the arguments still yields its text, with the arguments appended.
    /// </summary>
    public static class SafeFormatter
    {
        public static string Format(this IFormatProvider provider, string format, params object[] args)
        {
            if (format == null)
            {
                return string.Empty;
            }

            try
            {
                return string.Format(provider, format, args ?? new object[0]);
            }
            catch (FormatException)
            {
                return args == null || args.Length == 0 ? format : format + " " + string.Join(" ", args);
            }
        }

        /// <summary>
        /// <see cref="Format"/> called on the culture, e.g. <c>Localization.Culture.SafeFormat(text, arg)</c>.
        /// </summary>
        public static string SafeFormat(this IFormatProvider provider, string format, params object[] args)
        {
            return Format(provider, format, args);
        }
    }
}
