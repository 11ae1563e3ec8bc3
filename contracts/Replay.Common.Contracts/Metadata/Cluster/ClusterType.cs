namespace Replay.Common.Contracts.Metadata.Cluster
{
    /// <summary>
    /// What kind of failover cluster a machine belongs to: none, or a cluster whose groups
    /// (virtual servers) own the clustered applications and their shared disks.
    /// </summary>
    public enum ClusterType
    {
        None = 0,
        BoxCluster = 1
    }
}
