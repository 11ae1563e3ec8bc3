using System.Collections.Generic;

namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// How a virtual machine orders its disks: the disks holding boot volumes come first.
    /// </summary>
    public class DiskOrderingInfo
    {
        public IEnumerable<uint> BootDiskNumbers { get; set; }
    }
}
