using System.Collections.Generic;

namespace Replay.Common.Contracts.Lvm
{
    /// <summary>
    /// An LVM volume group: its physical volumes, the logical volumes carved from them and the
    /// extent size in 512-byte sectors.
    /// </summary>
    public class PhysicalVolumeGroup
    {
        public ulong ExtentSize { get; set; }

        public List<PhysicalVolume> PhysicalVolumes { get; set; } = new List<PhysicalVolume>();

        public List<LogicalVolume> LogicalVolumes { get; set; } = new List<LogicalVolume>();
    }
}
