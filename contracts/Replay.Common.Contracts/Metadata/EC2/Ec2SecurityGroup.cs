namespace Replay.Common.Contracts.Metadata.EC2
{
    /// <summary>
    /// A security group, by name or id as the metadata service lists it.
    /// </summary>
    public class Ec2SecurityGroup
    {
        public string Id { get; set; }
    }
}
