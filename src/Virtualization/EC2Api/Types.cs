/*
 * Plain data carriers for the EC2 API layer: launch parameters with their volume list, a
 * serializable region-and-zone location, and an image description.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;
using Replay.Common.Contracts.Metadata.EC2;

namespace Replay.Common.Implementation.Virtualization.EC2Api
{
    public class CreateInstanceRequest
    {
        /// <summary>
        /// The property exposes this list read-only by reference, so callers add volume requests to
        /// it, and CreateInstance maps each one to a block device in order.
        /// </summary>
        private readonly IList<VirtualMachineVolumeRequest> _volumeRequests = new List<VirtualMachineVolumeRequest>();

        public string Name { get; set; }

        public string ImageId { get; set; }

        public string InstanceType { get; set; }

        public string KeyPairName { get; set; }

        public ICollection<VirtualMachineVolumeRequest> VolumeRequests
        {
            get { return _volumeRequests; }
        }
    }

    /// <summary>
    /// Serialized under the contract names ec2BasicLocation, region and zone, so renaming the C#
    /// members leaves the wire format unchanged.
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "http://ralridor.com/management/api/2010/05", Name = "ec2BasicLocation")]
    public class EC2BasicLocation
    {
        [DataMember(Name = "region")]
        public EC2Region Region { get; set; }

        [DataMember(Name = "zone")]
        public string Zone { get; set; }
    }

    public class ImageType
    {
        public string Id { get; set; }
        public VirtualMachineOperatingSystem OperatingSystem { get; set; }
        public EC2Region Region { get; set; }
        public VirtualMachineArchitecture Architecture { get; set; }
    }

    public class VirtualMachineVolumeRequest
    {
        /// <summary>
        /// True selects /dev/sda1 in CreateInstance; every other volume gets the next /dev/xvd
        /// name.
        /// </summary>
        public bool IsRootVolume { get; set; }

        public int TotalSizeInGB { get; set; }
    }
}
