using System.Collections.ObjectModel;

namespace Replay.Common.Contracts.Metadata.EC2
{
    /// <summary>
    /// A list of Ec2SecurityGroup.
    /// </summary>
    public class Ec2SecurityGroupCollection : Collection<Ec2SecurityGroup>
    {
    }
}
