using Replay.Common.Contracts.Storage;

namespace Replay.Common.Contracts.Win32Api
{
    /// <summary>
    /// One entry of a disk's partition table (PARTITION_INFORMATION_EX); offsets in bytes.
    /// </summary>
    public class PartitionInfo
    {
        public PartitionStyle PartitionStyle { get; set; }

        public ulong StartingOffset { get; set; }

        public ulong PartitionLength { get; set; }

        /// <summary>1-based; 0 for the links of an extended partition chain.</summary>
        public uint PartitionNumber { get; set; }
    }
}
