using System;
using System.Collections.Generic;
using Replay.Common.Contracts.Metadata.Oracle;

namespace Replay.Common.Contracts.Oracle
{
    /// <summary>
    /// Finds the local Oracle homes and starts or stops Oracle's services.
    /// </summary>
    public interface IOracleInteractor
    {
        OracleHomeSummaryCollection GetOracleSummaryInfo();

        OracleInteractionResult StartService(string serviceName, TimeSpan timeout);

        OracleInteractionResult StopService(string serviceName, TimeSpan timeout);

        OracleInteractionResult StartOracleServices(IList<string> serviceNames, TimeSpan timeout);
    }
}
