using System;
using Replay.Common.Contracts.Storage;

namespace Replay.Common.Contracts.Win32Api
{
    /// <summary>
    /// A GPT header: the disk's GUID and the byte range partitions may use.
    /// </summary>
    public class DiskLayoutInfoGpt : DiskLayoutInfo
    {
        public DiskLayoutInfoGpt()
        {
            PartitionStyle = PartitionStyle.Gpt;
        }

        public Guid DiskId { get; set; }

        public ulong StartingUsableOffset { get; set; }

        public ulong UsableLength { get; set; }

        public uint MaxPartitionCount { get; set; }
    }
}
