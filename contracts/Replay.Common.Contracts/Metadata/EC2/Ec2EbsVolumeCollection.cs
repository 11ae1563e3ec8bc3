using System.Collections.ObjectModel;

namespace Replay.Common.Contracts.Metadata.EC2
{
    /// <summary>
    /// A list of Ec2EbsVolume.
    /// </summary>
    public class Ec2EbsVolumeCollection : Collection<Ec2EbsVolume>
    {
    }
}
