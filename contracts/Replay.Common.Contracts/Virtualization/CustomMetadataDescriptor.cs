using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// Names a custom metadata entry of a virtual disk opened on a remote host.
    /// </summary>
    [DataContract]
    public class CustomMetadataDescriptor
    {
        [DataMember]
        public string VirtualDiskId { get; set; }

        [DataMember]
        public VirtualDiskTarget Target { get; set; }

        [DataMember]
        public string Key { get; set; }

        [DataMember]
        public VirtualDiskCustomMetadataLocation MetadataLocation { get; set; }
    }
}
