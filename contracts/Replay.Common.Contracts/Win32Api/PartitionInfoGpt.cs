/*
 * GPT partition details on top of the offset and length shared with MBR entries.
 */
using System;
using Replay.Common.Contracts.Storage;

namespace Replay.Common.Contracts.Win32Api
{
    /// <summary>
    /// A GPT partition entry (PARTITION_INFORMATION_GPT).
    /// </summary>
    public class PartitionInfoGpt : PartitionInfo
    {
        public PartitionInfoGpt()
        {
            // The constructor fixes the style, so a PartitionStyle check identifies GPT entries.
            PartitionStyle = PartitionStyle.Gpt;
        }

        public Guid PartitionType { get; set; }

        public Guid PartitionId { get; set; }

        /// <summary>
        /// The raw 64-bit mask; GptAttributes names its bits.
        /// </summary>
        public ulong Attributes { get; set; }

        public string Name { get; set; }
    }
}
