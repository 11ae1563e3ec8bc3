using Replay.Common.Contracts.Metadata.Cluster;

namespace Replay.Common.Contracts.Metadata.Exchange
{
    /// <summary>
    /// A failover cluster group that is an Exchange virtual server (clustered mailbox server).
    /// </summary>
    public class ExchangeVirtualServer : ClusterResourceGroup
    {
        public string VirtualServerName { get; set; }

        public override string ToString()
        {
            return VirtualServerName ?? Name;
        }
    }
}
