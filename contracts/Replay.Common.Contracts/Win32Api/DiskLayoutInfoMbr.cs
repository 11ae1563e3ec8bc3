using Replay.Common.Contracts.Storage;

namespace Replay.Common.Contracts.Win32Api
{
    /// <summary>
    /// An MBR table and the disk signature it carries.
    /// </summary>
    public class DiskLayoutInfoMbr : DiskLayoutInfo
    {
        public DiskLayoutInfoMbr()
        {
            PartitionStyle = PartitionStyle.Mbr;
        }

        public uint Signature { get; set; }
    }
}
