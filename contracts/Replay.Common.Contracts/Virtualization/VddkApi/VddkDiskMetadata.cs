using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Virtualization.VddkApi
{
    /// <summary>
    /// One metadata entry of a disk.
    /// </summary>
    [DataContract]
    public class VddkDiskMetadata
    {
        [DataMember]
        public string Key { get; set; }

        [DataMember]
        public string Value { get; set; }
    }
}
