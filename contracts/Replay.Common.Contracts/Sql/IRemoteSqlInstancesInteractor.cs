using System.Collections.Generic;
using Replay.Common.Contracts.Metadata.Sql;

namespace Replay.Common.Contracts.Sql
{
    /// <summary>
    /// The SQL Server instances installed on a host, read with the given credentials.
    /// </summary>
    public interface IRemoteSqlInstancesInteractor
    {
        IEnumerable<InstanceSummary> GetSupportedInstancesSummaryInfo(string host, string userName, string password);
    }
}
