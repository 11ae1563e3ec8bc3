using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Appliance.Virtual.StorageMetadata
{
    /// <summary>A snapshot file of a disk; IsActive: the machine runs on it now.</summary>
    [DataContract]
    public class VirtualApplianceDiskSnapshotDescriptor
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public ulong SizeInBytes { get; set; }

        [DataMember]
        public bool IsActive { get; set; }
    }
}
