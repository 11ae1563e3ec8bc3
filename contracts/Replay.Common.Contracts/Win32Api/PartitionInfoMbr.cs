/*
 * MBR partition details on top of the offset and length shared with GPT entries.
 */
using Replay.Common.Contracts.Storage;
using Replay.Common.Contracts.Win32Api.NativeTypes;

namespace Replay.Common.Contracts.Win32Api
{
    /// <summary>
    /// An MBR partition entry (PARTITION_INFORMATION_MBR).
    /// </summary>
    public class PartitionInfoMbr : PartitionInfo
    {
        public PartitionInfoMbr()
        {
            // The constructor fixes the style, so a PartitionStyle check identifies MBR entries.
            PartitionStyle = PartitionStyle.Mbr;
        }

        public PartitionType PartitionType { get; set; }

        public bool BootIndicator { get; set; }

        /// <summary>
        /// A count of sectors, not bytes, unlike the byte offsets of the base class.
        /// </summary>
        public uint HiddenSectors { get; set; }
    }
}
