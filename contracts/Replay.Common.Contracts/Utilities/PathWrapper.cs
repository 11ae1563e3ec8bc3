using System;

namespace Replay.Common.Contracts.Utilities
{
    public static class PathWrapper
    {
        /// <summary>
        /// The executable's path in a service command line: the quoted part when it starts with a
        /// quote, else everything up to ".exe", else the first word. Null for a blank line.
        /// </summary>
        public static string ExtractPath(string commandLine)
        {
            if (string.IsNullOrWhiteSpace(commandLine))
            {
                return null;
            }

            var text = commandLine.Trim();
            if (text[0] == '"')
            {
                var closingQuote = text.IndexOf('"', 1);
                return closingQuote > 1 ? text.Substring(1, closingQuote - 1) : null;
            }

            var exe = text.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            if (exe >= 0)
            {
                return text.Substring(0, exe + 4);
            }

            var space = text.IndexOf(' ');
            return space < 0 ? text : text.Substring(0, space);
        }
    }
}
