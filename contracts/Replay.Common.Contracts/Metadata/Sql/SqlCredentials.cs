using System.Collections.ObjectModel;

namespace Replay.Common.Contracts.Metadata.Sql
{
    /// <summary>
    /// Per-instance SQL Server credentials of a machine.
    /// </summary>
    public class SqlCredentials
    {
        public Collection<InstanceCredentials> InstancesCredentials { get; set; } = new Collection<InstanceCredentials>();
    }
}
