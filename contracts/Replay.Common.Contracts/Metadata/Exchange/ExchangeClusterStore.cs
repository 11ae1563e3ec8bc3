using System.Collections.ObjectModel;
using Replay.Common.Contracts.Metadata.Cluster;

namespace Replay.Common.Contracts.Metadata.Exchange
{
    /// <summary>
    /// The Exchange information store resource of a failover cluster (CCR/SCC), with the Exchange
    /// virtual servers of the cluster.
    /// </summary>
    public class ExchangeClusterStore : ClusterResource
    {
        public ExchangeClusterType ClusteredStorageType { get; set; }

        public string DestinationPath { get; set; }

        public string NetworkName { get; set; }

        public Collection<ExchangeVirtualServer> ExchangeVirtualServers { get; } = new Collection<ExchangeVirtualServer>();
    }
}
