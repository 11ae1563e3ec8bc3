using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Replay.Common.Contracts.Virtualization.ESXi
{
    /// <summary>
    /// A VMware .vmx file: lines of <c>key = "value"</c> (blank lines and <c>#</c> comments kept),
    /// edited to recreate a protected machine on export.
    /// </summary>
    public class VmxFile
    {
        private static readonly Regex EntryPattern = new Regex(@"^\s*([^=\s#]+)\s*=\s*""?(.*?)""?\s*$");
        private static readonly Regex DevicePattern = new Regex(@"^((?:scsi|ide|sata|nvme)\d+:\d+)\.", RegexOptions.IgnoreCase);
        private readonly List<string> _lines;

        public VmxFile(byte[] content)
        {
            string text = content == null ? string.Empty : Encoding.UTF8.GetString(content);
            _lines = text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None).ToList();
            IsValid = content != null && _lines.Any(IsEntry)
                && _lines.All(l => string.IsNullOrWhiteSpace(l) || l.TrimStart().StartsWith("#", StringComparison.Ordinal) || IsEntry(l));
        }

        /// <summary>What the new machine does with the kept UUID: keep it or have one generated.</summary>
        public enum UuidAction
        {
            Keep,
            Regenerate
        }

        /// <summary>Whether every line is an entry, a comment or blank, and there is an entry.</summary>
        public bool IsValid { get; }

        /// <summary>Removes the entries this product writes into a protected machine's configuration.</summary>
        public void RemoveRapidRecoveryKeys()
        {
            _lines.RemoveAll(l => IsEntry(l) && Key(l).StartsWith("ddprr-apprecovery-", StringComparison.OrdinalIgnoreCase));
        }

        public void SetUuidAction(UuidAction action)
        {
            SetValue("uuid.action", action == UuidAction.Regenerate ? "create" : "keep");
        }

        /// <summary>Removes every entry of the disk devices (those whose fileName is a .vmdk).</summary>
        public void RemoveAllDisks()
        {
            var disks = new HashSet<string>(_lines.Where(l => IsEntry(l) && DevicePattern.IsMatch(Key(l))
                    && Key(l).EndsWith(".fileName", StringComparison.OrdinalIgnoreCase)
                    && Value(l).EndsWith(".vmdk", StringComparison.OrdinalIgnoreCase))
                .Select(l => DevicePattern.Match(Key(l)).Groups[1].Value), StringComparer.OrdinalIgnoreCase);
            _lines.RemoveAll(l => IsEntry(l) && DevicePattern.IsMatch(Key(l)) && disks.Contains(DevicePattern.Match(Key(l)).Groups[1].Value));
        }

        public void ChangeVmName(string name)
        {
            SetValue("displayName", name);
        }

        /// <summary>Sets each entry of the text (<c>key = "value"</c> lines), adding those not there yet.</summary>
        public void SetEntries(string entries)
        {
            foreach (string line in entries.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries).Where(IsEntry))
            {
                SetValue(Key(line), Value(line));
            }
        }

        public byte[] GetContentBytes()
        {
            return Encoding.UTF8.GetBytes(string.Join("\n", _lines));
        }

        private static bool IsEntry(string line)
        {
            return !line.TrimStart().StartsWith("#", StringComparison.Ordinal) && EntryPattern.IsMatch(line);
        }

        private static string Key(string line)
        {
            return EntryPattern.Match(line).Groups[1].Value;
        }

        private static string Value(string line)
        {
            return EntryPattern.Match(line).Groups[2].Value;
        }

        private void SetValue(string key, string value)
        {
            string line = key + " = \"" + value + "\"";
            int index = _lines.FindIndex(l => IsEntry(l) && string.Equals(Key(l), key, StringComparison.OrdinalIgnoreCase));
            if (index >= 0)
            {
                _lines[index] = line;
                return;
            }

            int last = _lines.FindLastIndex(l => !string.IsNullOrWhiteSpace(l));
            _lines.Insert(last + 1, line);
        }
    }
}
