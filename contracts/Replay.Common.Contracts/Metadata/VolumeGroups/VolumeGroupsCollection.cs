using System.Collections.ObjectModel;

namespace Replay.Common.Contracts.Metadata.VolumeGroups
{
    /// <summary>
    /// A list of VolumeGroup.
    /// </summary>
    public class VolumeGroupsCollection : Collection<VolumeGroup>
    {
    }
}
