using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace SetupApiWrapper
{
    /// <summary>
    /// An open INF file as SetupOpenInfFile, SetupEnumInfSections and SetupFindFirstLine see it,
    /// read by managed code. Like SetupAPI it drops ';' comments, joins a line ending in '\' with the
    /// next one, unquotes "..." ("" is a quote), merges sections of the same name and replaces
    /// %key% by the value of key in [Strings] (%% by %) when a field is read.
    /// </summary>
    public class InfFile : InfError, IDisposable
    {
        private const uint ErrorExpectedSectionName = 0xE0000000;

        private const uint ErrorBadSectionNameLine = 0xE0000001;

        private const uint ErrorLineNotFound = 0xE0000102;

        private static readonly Regex StringKey = new Regex("%([^%]*)%");

        private readonly string _filePath;

        private readonly List<KeyValuePair<string, List<string[]>>> _sections = new List<KeyValuePair<string, List<string[]>>>();

        private readonly Dictionary<string, string> _strings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public InfFile(string filePath)
        {
            _filePath = filePath;
        }

        /// <summary>
        /// Reads the file. On failure LastError is set and errorLine holds the line at fault (0 if none).
        /// </summary>
        public void Open(ref uint errorLine)
        {
            string[] text;
            try
            {
                text = File.ReadAllLines(_filePath);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                SetLastError((uint)e.HResult, e.Message);
                return;
            }

            List<string[]> lines = null;
            string pending = null;
            for (var n = 0; n < text.Length; n++)
            {
                var line = RemoveComment(text[n]);
                if (pending == null && line.TrimStart().StartsWith("[", StringComparison.Ordinal))
                {
                    var start = line.IndexOf('[');
                    var end = line.IndexOf(']', start);
                    if (end < 0)
                    {
                        errorLine = (uint)(n + 1);
                        SetLastError(ErrorBadSectionNameLine, "A section name line is not well formed.");
                        return;
                    }

                    lines = FindSection(line.Substring(start + 1, end - start - 1), true);
                    continue;
                }

                line = pending == null ? line : pending + line.TrimStart();
                pending = null;
                if (line.TrimEnd().EndsWith("\\", StringComparison.Ordinal) && n + 1 < text.Length)
                {
                    pending = line.TrimEnd().TrimEnd('\\').TrimEnd();
                    continue;
                }

                if (line.Trim().Length == 0)
                {
                    continue;
                }

                if (lines == null)
                {
                    errorLine = (uint)(n + 1);
                    SetLastError(ErrorExpectedSectionName, "A line appears before the first section.");
                    return;
                }

                lines.Add(SplitFields(line));
            }

            foreach (var line in FindSection("Strings", false) ?? new List<string[]>())
            {
                _strings[line[0] ?? string.Empty] = line.Length > 1 ? line[1] : string.Empty;
            }

            SetLastError(NoError, null);
        }

        /// <summary>
        /// Gives the name of the section at index (file order); 0x80070103 past the last one.
        /// </summary>
        public uint EnumSection(uint index, ref string name)
        {
            if (index >= _sections.Count)
            {
                return SetLastError(NoMoreItems, "No more data is available.");
            }

            name = _sections[(int)index].Key;
            return SetLastError(NoError, null);
        }

        /// <summary>
        /// A context on the first line of the section, or null (LastError set) if it has no lines.
        /// </summary>
        public InfLine FindFirstLine(string section)
        {
            var lines = FindSection(section, false);
            if (lines == null || lines.Count == 0)
            {
                SetLastError(ErrorLineNotFound, "The line was not found.");
                return null;
            }

            SetLastError(NoError, null);
            return new InfLine(this, lines);
        }

        public void Dispose()
        {
            // The managed reader holds no handle: there is nothing to close.
        }

        internal string Substitute(string field)
        {
            if (field == null)
            {
                return null;
            }

            return StringKey.Replace(field, match =>
            {
                string value;
                return match.Groups[1].Length == 0 ? "%" : _strings.TryGetValue(match.Groups[1].Value, out value) ? value : match.Value;
            });
        }

        private static string RemoveComment(string line)
        {
            var quoted = false;
            for (var i = 0; i < line.Length; i++)
            {
                if (line[i] == '"')
                {
                    quoted = !quoted;
                }
                else if (line[i] == ';' && !quoted)
                {
                    return line.Substring(0, i);
                }
            }

            return line;
        }

        /// <summary>
        /// Splits a line into [key, value1, ...]: the key is what stands before the first '=' that
        /// comes before any ','; spaces around an unquoted value are dropped.
        /// </summary>
        private static string[] SplitFields(string line)
        {
            var fields = new List<string> { null };
            var token = new StringBuilder();
            var kept = 0;
            var quoted = false;
            for (var i = 0; i <= line.Length; i++)
            {
                var c = i < line.Length ? line[i] : '\0';
                if (quoted && i < line.Length)
                {
                    if (c != '"')
                    {
                        token.Append(c);
                    }
                    else if (i + 1 < line.Length && line[i + 1] == '"')
                    {
                        token.Append(c);
                        i++;
                    }
                    else
                    {
                        quoted = false;
                    }

                    kept = token.Length;
                }
                else if (c == '"')
                {
                    quoted = true;
                    kept = token.Length;
                }
                else if (i == line.Length || c == ',' || (c == '=' && fields.Count == 1 && fields[0] == null))
                {
                    token.Length = kept;
                    if (c == '=')
                    {
                        fields[0] = token.ToString();
                    }
                    else
                    {
                        fields.Add(token.ToString());
                    }

                    token.Clear();
                    kept = 0;
                }
                else if (!char.IsWhiteSpace(c) || token.Length > 0)
                {
                    token.Append(c);
                    kept = char.IsWhiteSpace(c) ? kept : token.Length;
                }
            }

            if (fields[0] == null && fields.Count == 2)
            {
                fields[0] = fields[1];
            }

            return fields.ToArray();
        }

        private List<string[]> FindSection(string name, bool create)
        {
            foreach (var section in _sections)
            {
                if (string.Equals(section.Key, name, StringComparison.OrdinalIgnoreCase))
                {
                    return section.Value;
                }
            }

            if (!create)
            {
                return null;
            }

            var lines = new List<string[]>();
            _sections.Add(new KeyValuePair<string, List<string[]>>(name, lines));
            return lines;
        }
    }
}
