using System.Collections.Generic;
using Amazon.EC2;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Virtualization.EC2;

namespace Replay.Common.Implementation.Virtualization.EC2Api
{
    /// <summary>
    /// One EC2 client bound to an availability zone: instances, volumes, key pairs, launch places
    /// and images. Sizes are in GiB.
    /// </summary>
    public interface IEC2Server
    {
        IAmazonEC2 AmazonClient { get; }

        Ec2ApiConfiguration Configuration { get; }

        /// <summary>Launches the instance, tags it with the request's name and waits until it runs.</summary>
        IEC2Instance CreateInstance(CreateInstanceRequest createInstanceRequest, IEC2VirtualMachineLocation location, byte[] agentUserData);

        void StartInstance(string instanceId);

        void StopInstance(string instanceId);

        void TerminateInstance(string instanceId);

        IEC2Volume CreateVolume(int sizeGB);

        void DeleteVolume(IEC2Volume volume);

        /// <summary>The instances tagged with the name; null when there are none.</summary>
        IEnumerable<IEC2Instance> FindInstancesByName(string instanceName);

        /// <summary>Null when there is no such instance.</summary>
        IEC2Instance FindInstanceById(string instanceId);

        IEnumerable<IEC2Instance> FindAll();

        IEnumerable<Ec2VpcInfo> DescribeSecurityGroups(string zone, string groupName);

        string FindImageId(string previousAmiId, VirtualMachineArchitecture architecture, VirtualMachineOperatingSystem operatingSystem);

        bool IsKeyExist(string keyPairName);

        void ImportKey(string keyPairName, string encodedPublicKey);
    }
}
