// Stand-in for Microsoft.Storage.Vds.Advanced.MbrPartition of the VDS interop library: an MBR
// partition with its type byte and active flag.
namespace Microsoft.Storage.Vds.Advanced
{
    public class MbrPartition : Partition
    {
        public override PartitionStyle Style => PartitionStyle.Mbr;

        public byte MbrPartitionType { get; set; }

        public bool BootIndicator { get; set; }
    }
}
