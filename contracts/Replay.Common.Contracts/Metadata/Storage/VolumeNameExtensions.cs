namespace Replay.Common.Contracts.Metadata.Storage
{
    /// <summary>
    /// Helpers for <see cref="VolumeName"/>.
    /// </summary>
    public static class VolumeNameExtensions
    {
        /// <summary>True for no name or a name without a GUID path.</summary>
        public static bool IsNullOrEmpty(this VolumeName volumeName)
        {
            return volumeName == null || string.IsNullOrEmpty(volumeName.GuidName);
        }
    }
}
