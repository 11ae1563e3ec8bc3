namespace Replay.Common.Contracts.Metadata.Storage
{
    /// <summary>
    /// A volume's GUID path (\\?\Volume{...}\) with the name shown for it.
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
    }
}
