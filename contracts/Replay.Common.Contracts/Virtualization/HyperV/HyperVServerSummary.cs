/*
 * Serializable description of a Hyper-V host, its address, port and display name, as
 * IHyperVServer.GetSummary returns it.
 */
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Virtualization.HyperV
{
    [DataContract]
    public class HyperVServerSummary
    {
        [DataMember]
        public string Server { get; set; }

        [DataMember]
        public int Port { get; set; }

        [DataMember]
        public string DisplayName { get; set; }
    }
}
