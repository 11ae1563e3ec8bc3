using System.Collections.ObjectModel;

namespace Replay.Common.Contracts.Metadata.Sql
{
    /// <summary>
    /// The clustered SQL Server instances of a cluster node.
    /// </summary>
    public class SqlClusterMetadata
    {
        public Collection<SqlVirtualInstance> VirtualInstances { get; set; } = new Collection<SqlVirtualInstance>();

        public bool HasVirtualInstances
        {
            get { return VirtualInstances != null && VirtualInstances.Count > 0; }
        }
    }
}
