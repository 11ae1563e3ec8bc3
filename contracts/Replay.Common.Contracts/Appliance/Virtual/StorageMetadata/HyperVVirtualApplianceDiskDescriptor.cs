using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Appliance.Virtual.StorageMetadata
{
    /// <summary>A disk file on the Hyper-V host, by its full path.</summary>
    [DataContract]
    public class HyperVVirtualApplianceDiskDescriptor : VirtualApplianceDiskDescriptor
    {
        public HyperVVirtualApplianceDiskDescriptor(string path)
        {
            Path = path;
        }

        [DataMember]
        public string Path { get; set; }
    }
}
