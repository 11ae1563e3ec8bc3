using System.Collections.ObjectModel;

namespace Replay.Common.Contracts.Metadata.Cluster
{
    /// <summary>
    /// A node of a failover cluster and the addresses of its network interfaces.
    /// </summary>
    public class ClusterNode
    {
        public string Name { get; set; }

        /// <summary>
        /// The node's host name, qualified with its DNS domain when the source knows it.
        /// </summary>
        public string FQDN { get; set; }

        public Collection<string> Addresses { get; } = new Collection<string>();
    }
}
