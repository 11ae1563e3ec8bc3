using System.Collections.Generic;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Appliance.Virtual.StorageMetadata
{
    /// <summary>
    /// A disk file of an appliance machine: its file size and capacity in bytes, the host disk
    /// number it is attached as (uint.MaxValue: none), whether it lies in a registered location
    /// and why not, and its snapshots.
    /// </summary>
    [DataContract]
    [KnownType(typeof(HyperVVirtualApplianceDiskDescriptor))]
    public class VirtualApplianceDiskDescriptor
    {
        public VirtualApplianceDiskDescriptor()
        {
            Snapshots = new List<VirtualApplianceDiskSnapshotDescriptor>();
        }

        [DataMember]
        public ulong Size { get; set; }

        [DataMember]
        public ulong Capacity { get; set; }

        [DataMember]
        public uint DiskNumber { get; set; }

        [DataMember]
        public bool IsValid { get; set; }

        [DataMember]
        public string StatusDescription { get; set; }

        [DataMember]
        public List<VirtualApplianceDiskSnapshotDescriptor> Snapshots { get; set; }
    }
}
