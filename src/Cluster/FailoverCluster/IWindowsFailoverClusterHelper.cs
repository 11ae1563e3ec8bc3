namespace Replay.Common.Implementation.Cluster.FailoverCluster
{
    using System.Collections.Generic;

    using Replay.Common.Contracts.Metadata.Cluster;

    /// <summary>
    /// Reads the resources, groups and nodes of the failover cluster a server belongs to.
    /// Resources and groups of known applications come back as their own subclasses (e.g. an
    /// Exchange virtual server group).
    /// </summary>
    public interface IWindowsFailoverClusterHelper
    {
        /// <summary>
        /// Opens the connection to the cluster now, throwing if it cannot be had; the readers
        /// below open it themselves when needed.
        /// </summary>
        void Connect();

        IEnumerable<ClusterResource> GetResources();

        IEnumerable<ClusterResourceGroup> GetGroups();

        IEnumerable<ClusterNode> GetNodes();
    }
}
