using System.Collections.Generic;

namespace Replay.Common.Contracts.Lvm
{
    /// <summary>
    /// A Linux machine's LVM volume groups.
    /// </summary>
    public class LvmMetadata
    {
        public List<PhysicalVolumeGroup> VolumeGroups { get; set; } = new List<PhysicalVolumeGroup>();
    }
}
