using System.Collections.Generic;
using Replay.Common.Contracts.Storage;

namespace Replay.Common.Contracts.Win32Api
{
    /// <summary>
    /// A disk's partition table (DRIVE_LAYOUT_INFORMATION_EX) without its unused entries.
    /// </summary>
    public class DiskLayoutInfo
    {
        public PartitionStyle PartitionStyle { get; set; }

        public List<PartitionInfo> Partitions { get; set; } = new List<PartitionInfo>();
    }
}
