using System.Collections.ObjectModel;

namespace Replay.Common.Contracts.Metadata.Sql.Base
{
    /// <summary>
    /// A SQL Server database: its name, log files and availability group role (null when it is in
    /// no availability group).
    /// </summary>
    public class DatabaseBase
    {
        public string Name { get; set; }

        public Collection<LogFile> LogFiles { get; set; } = new Collection<LogFile>();

        public AvailabilityReplicaRole? AvailabilityReplicaRole { get; set; }
    }
}
