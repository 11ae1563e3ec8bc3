using System.Runtime.Serialization;
using Replay.Common.VddkApi.Contracts.NativeTypes;

namespace Replay.Common.Contracts.Virtualization.VddkApi
{
    /// <summary>
    /// A disk to open in the VMware proxy process, over the connection whose handle is Ptr.
    /// </summary>
    [DataContract]
    public class OpenDiskParameters
    {
        [DataMember]
        public OpenFlags OpenFlags { get; set; }

        [DataMember]
        public string Path { get; set; }

        [DataMember]
        public long Ptr { get; set; }
    }
}
