using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Common.Contracts.Metadata.VolumeGroups
{
    /// <summary>
    /// Volumes that must be snapshotted together, because an application's files span them.
    /// </summary>
    public class VolumeGroup
    {
        public VolumesCollection Volumes { get; set; } = new VolumesCollection();
    }
}
