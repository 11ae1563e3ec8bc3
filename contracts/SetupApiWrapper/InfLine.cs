using System.Collections.Generic;
using System.Globalization;

namespace SetupApiWrapper
{
    /// <summary>
    /// An INF line context as SetupFindFirstLine/SetupFindNextLine and the SetupGet*Field calls use it.
    /// Field 0 is the key (null when the line has none), fields 1..GetFieldCount() the values;
    /// a line with one value and no key has that value as its key too.
    /// </summary>
    public class InfLine : InfError
    {
        private const uint InvalidParameter = 0x80070057;

        private const uint InvalidData = 0x8007000D;

        private readonly InfFile _file;

        private readonly List<string[]> _lines;

        private int _index;

        internal InfLine(InfFile file, List<string[]> lines)
        {
            _file = file;
            _lines = lines;
        }

        /// <summary>
        /// The values without the key, comma-separated, as SetupGetLineText gives them.
        /// </summary>
        public string GetLineText()
        {
            var fields = _lines[_index];
            var values = new string[fields.Length - 1];
            for (var i = 1; i < fields.Length; i++)
            {
                values[i - 1] = _file.Substitute(fields[i]);
            }

            SetLastError(NoError, null);
            return string.Join(",", values);
        }

        public int GetFieldCount()
        {
            SetLastError(NoError, null);
            return _lines[_index].Length - 1;
        }

        public string GetString(int field)
        {
            var fields = _lines[_index];
            if (field < 0 || field >= fields.Length)
            {
                SetLastError(InvalidParameter, "The parameter is incorrect.");
                return null;
            }

            SetLastError(NoError, null);
            return _file.Substitute(fields[field]);
        }

        /// <summary>
        /// The field as a decimal or 0x-prefixed hexadecimal number, as SetupGetIntField reads it.
        /// </summary>
        public int GetInteger(int field)
        {
            var text = GetString(field);
            if (LastError != NoError)
            {
                return 0;
            }

            text = (text ?? string.Empty).Trim();
            int result;
            var parsed = text.StartsWith("0x", System.StringComparison.OrdinalIgnoreCase)
                ? int.TryParse(text.Substring(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out result)
                : int.TryParse(text, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out result);
            if (!parsed)
            {
                SetLastError(InvalidData, "The data is invalid.");
            }

            return result;
        }

        /// <summary>
        /// Moves this context to the next line of its section; 0x80070103 past the last one.
        /// </summary>
        public uint FindNextLine()
        {
            if (_index + 1 >= _lines.Count)
            {
                return SetLastError(NoMoreItems, "No more data is available.");
            }

            _index++;
            return SetLastError(NoError, null);
        }
    }
}
