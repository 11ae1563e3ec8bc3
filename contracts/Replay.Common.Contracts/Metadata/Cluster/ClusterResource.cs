namespace Replay.Common.Contracts.Metadata.Cluster
{
    /// <summary>
    /// A resource of a failover cluster (MSCluster_Resource): disk, network name, application...
    /// </summary>
    public class ClusterResource
    {
        public string Name { get; set; }

        /// <summary>
        /// The resource type's name, e.g. "Physical Disk".
        /// </summary>
        public string Type { get; set; }

        public string OwnerNode { get; set; }
    }
}
