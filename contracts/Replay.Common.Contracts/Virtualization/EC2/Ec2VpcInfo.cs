using System.Collections.ObjectModel;

namespace Replay.Common.Contracts.Virtualization.EC2
{
    /// <summary>
    /// A place an EC2 instance can be launched in: a subnet of a VPC (or no VPC), named for
    /// display, with the security groups to choose from there.
    /// </summary>
    public class Ec2VpcInfo
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public Collection<Ec2SecurityGroup> SecurityGroups { get; } = new Collection<Ec2SecurityGroup>();
    }
}
