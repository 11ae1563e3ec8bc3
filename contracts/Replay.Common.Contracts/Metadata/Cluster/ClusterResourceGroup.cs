namespace Replay.Common.Contracts.Metadata.Cluster
{
    /// <summary>
    /// A group (role) of a failover cluster (MSCluster_ResourceGroup).
    /// </summary>
    public class ClusterResourceGroup
    {
        public string Name { get; set; }

        public string OwnerNode { get; set; }
    }
}
