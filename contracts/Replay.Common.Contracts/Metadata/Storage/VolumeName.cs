using System;

namespace Replay.Common.Contracts.Metadata.Storage
{
    /// <summary>
    /// A volume's GUID path (\\?\Volume{...}\) with the name shown for it. Two names are equal
    /// when their GUID paths are, ignoring case; the display name does not count.
    /// </summary>
    public class VolumeName
    {
        public VolumeName(string guidName)
            : this(guidName, guidName)
        {
        }

        public VolumeName(string guidName, string displayName)
        {
            GuidName = guidName;
            DisplayName = displayName;
        }

        public string GuidName { get; set; }

        public string DisplayName { get; }

        public override string ToString()
        {
            return GuidName;
        }

        public override bool Equals(object obj)
        {
            return obj is VolumeName other && string.Equals(GuidName, other.GuidName, StringComparison.OrdinalIgnoreCase);
        }

        public override int GetHashCode()
        {
            return GuidName == null ? 0 : StringComparer.OrdinalIgnoreCase.GetHashCode(GuidName);
        }

        public static bool operator ==(VolumeName left, VolumeName right)
        {
            return ReferenceEquals(left, null) ? ReferenceEquals(right, null) : left.Equals(right);
        }

        public static bool operator !=(VolumeName left, VolumeName right)
        {
            return !(left == right);
        }
    }
}
