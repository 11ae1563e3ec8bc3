namespace Replay.Common.Contracts.Metadata.EC2
{
    /// <summary>
    /// Reads this machine's EC2 instance metadata; null when it is no EC2 instance.
    /// </summary>
    public interface IEc2MetadataService
    {
        Ec2Metadata GetEc2Metadata();
    }
}
