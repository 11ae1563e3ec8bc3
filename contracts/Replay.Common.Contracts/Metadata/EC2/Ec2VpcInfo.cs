namespace Replay.Common.Contracts.Metadata.EC2
{
    /// <summary>
    /// The VPC and subnet of an instance's network interface.
    /// </summary>
    public class Ec2VpcInfo
    {
        public string VpcId { get; set; }

        public string SubnetId { get; set; }

        public string SubnetCidrBlock { get; set; }

        public string VpcCidrBlock { get; set; }

        public Ec2SecurityGroupCollection SecurityGroupIds { get; set; }
    }
}
