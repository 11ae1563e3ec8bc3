/*
 * Decides whether a disk is dynamic by scanning the partition layout from the base class for LDM
 * partition types.
 */
using System.Linq;
using Replay.Common.Contracts;
using Replay.Common.Contracts.Storage;
using Replay.Common.Contracts.Win32Api;
using NativeTypes = Replay.Common.Contracts.Win32Api.NativeTypes;

namespace Replay.Common.Implementation.Storage.WinApiWrapper
{
    public class WinApiDisk : DiskInfoBase, IWinApiDisk
    {
        public WinApiDisk(string deviceName, IWin32 win32)
            : base(deviceName, win32)
        {
        }

        public override bool IsDynamic
        {
            get
            {
                if (DiskLayoutInfo.PartitionStyle == PartitionStyle.Mbr)
                {
                    // On MBR, a single LDM-typed partition marks the disk dynamic.
                    return DiskLayoutInfo.Partitions.Any(p => (p as PartitionInfoMbr).PartitionType == NativeTypes.PartitionType.PARTITION_LDM);
                }
                if (DiskLayoutInfo.PartitionStyle == PartitionStyle.Gpt)
                {
                    // On GPT, any partition with the LDM metadata type marks the disk dynamic.
                    return DiskLayoutInfo.Partitions.Any(p => (p as PartitionInfoGpt).PartitionType == GptPartitionType.PartitionLdmMetadata);
                }
                // Any other partition style counts as not dynamic.
                return false;
            }
            // Assignments are ignored, so the value always comes from the current layout.
            set
            {
            }
        }
    }
}
