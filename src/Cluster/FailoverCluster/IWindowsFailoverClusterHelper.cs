namespace Replay.Common.Implementation.Cluster.FailoverCluster
{
    using System.Collections.Generic;

    using Replay.Common.Contracts.Metadata.Cluster;
    using Replay.Common.Contracts.WmiApi;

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

        /// <summary>Whether address names the cluster itself rather than one of its nodes.</summary>
        bool IsClusterAddress(string address);

        /// <summary>The node that owns the cluster storage holding location.</summary>
        string GetOwnerNodeAddress(string location, IWmiWrapperFactory wmiWrapperFactory);
    }
}
