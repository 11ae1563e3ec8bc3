using Replay.Common.Contracts.Metadata.EC2;

namespace Replay.Common.Contracts.Metadata
{
    /// <summary>
    /// The Core's own machine: whether it runs in EC2 and, if so, its instance.
    /// </summary>
    public class CoreMetadata
    {
        public bool IsEc2Instance { get; set; }

        public Ec2Metadata Ec2Metadata { get; set; }
    }
}
