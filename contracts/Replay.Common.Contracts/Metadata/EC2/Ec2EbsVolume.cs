namespace Replay.Common.Contracts.Metadata.EC2
{
    /// <summary>
    /// A block device of the instance, by its device name (e.g. "sda1").
    /// </summary>
    public class Ec2EbsVolume
    {
        public string Name { get; set; }
    }
}
