using Replay.Common.Contracts.Cloud.Credentials;
using Replay.Common.Implementation.Virtualization.EC2Api;

namespace Replay.Common.Implementation.Virtualization.EC2
{
    public interface IEbsVirtualDiskFactory
    {
        /// <summary>A disk over an existing volume (and its snapshot volume, null when none).</summary>
        IEbsVirtualDisk OpenExisting(AmazonCredentials credentials, IEC2Instance instance, IEbsDiskMounter mounter, IEC2Volume baseVolume, IEC2Volume snapVolume);

        /// <summary>A disk over a new volume of the instance's zone, named by its tags.</summary>
        IEbsVirtualDisk CreateNew(AmazonCredentials credentials, string name, IEC2Instance instance, IEbsDiskMounter mounter, ulong capacityInSectors);
    }
}
