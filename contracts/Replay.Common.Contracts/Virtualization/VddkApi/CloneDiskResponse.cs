using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Virtualization.VddkApi
{
    /// <summary>
    /// How far a disk copy has got (percent), and how it ended where it failed or was cancelled.
    /// </summary>
    [DataContract]
    public class CloneDiskResponse
    {
        [DataMember]
        public int Progress { get; set; }

        [DataMember]
        public string ErrorMessage { get; set; }

        [DataMember]
        public bool IsCancelled { get; set; }
    }
}
