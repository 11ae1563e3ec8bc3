using Replay.Common.Contracts.Cloud.Credentials;
using Replay.Common.Implementation.Virtualization.EC2Api;

namespace Replay.Common.Implementation.Virtualization.EC2
{
    /// <summary>
    /// Attaches EBS volumes to the instance the Core itself runs on, so their disks can be written
    /// here.
    /// </summary>
    public interface IEbsDiskMounter
    {
        /// <summary>The name of the local disk the volume appeared as.</summary>
        string AttachDisk(AmazonCredentials credentials, IEC2Volume volume);

        void DetachDisk(AmazonCredentials credentials, IEC2Volume volume);
    }
}
