using System.Collections.Generic;

namespace Replay.Common.Contracts.Metadata.Storage
{
    /// <summary>
    /// A volume as the agent's metadata records it.
    /// </summary>
    public class Volume
    {
        public VolumeName Name { get; set; }

        /// <summary>Cluster size in bytes.</summary>
        public ulong AllocationUnitSize { get; set; }

        public bool IsBoot { get; set; }

        public bool IsSystem { get; set; }

        /// <summary>The numbers of the disks the volume lies on.</summary>
        public IList<uint> DiskNumbers { get; set; }
    }
}
