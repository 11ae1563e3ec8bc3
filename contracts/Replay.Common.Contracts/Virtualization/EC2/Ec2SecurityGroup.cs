namespace Replay.Common.Contracts.Virtualization.EC2
{
    /// <summary>
    /// An EC2 security group: its id and name.
    /// </summary>
    public class Ec2SecurityGroup
    {
        public string Id { get; set; }

        public string Name { get; set; }
    }
}
