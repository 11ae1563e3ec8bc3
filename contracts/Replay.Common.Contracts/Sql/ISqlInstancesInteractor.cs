using System;
using System.Collections.Generic;
using Replay.Common.Contracts.Metadata.Sql;

namespace Replay.Common.Contracts.Sql
{
    /// <summary>
    /// The SQL Server instances installed on this machine and their services.
    /// </summary>
    public interface ISqlInstancesInteractor
    {
        IEnumerable<InstanceSummary> GetSupportedInstancesSummaryInfo();

        SqlInteractionResult StopService(string serviceName, TimeSpan timeout);

        SqlInteractionResult StartService(string serviceName, bool isMountBack, TimeSpan timeout);
    }
}
