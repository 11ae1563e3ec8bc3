// Stand-in for Microsoft.Storage.Vds.Advanced.GptPartition of the VDS interop library: a GPT
// partition with its type and id GUIDs and attribute bits.
using System;

namespace Microsoft.Storage.Vds.Advanced
{
    public class GptPartition : Partition
    {
        public override PartitionStyle Style => PartitionStyle.Gpt;

        public Guid GptPartitionType { get; set; }

        public Guid GptPartitionId { get; set; }

        public ulong Attributes { get; set; }
    }
}
