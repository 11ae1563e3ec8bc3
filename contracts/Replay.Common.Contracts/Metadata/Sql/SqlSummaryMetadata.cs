/*
 * Lists a machine's SQL Server instances as InstanceSummary entries, which carry no databases and
 * no read error.
 */
using System.Collections.ObjectModel;

namespace Replay.Common.Contracts.Metadata.Sql
{
    public class SqlSummaryMetadata
    {
        public Collection<InstanceSummary> Instances { get; set; } = new Collection<InstanceSummary>();
    }
}
