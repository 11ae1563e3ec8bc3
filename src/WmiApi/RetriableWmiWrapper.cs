/*
 * Retries WmiWrapper.ExecuteQuery. Each failure before the last attempt is logged as a warning and
 * followed by a fixed sleep, and the last failure is rethrown to the caller. The constructor hands
 * the WMI services to the base and keeps only the retry count and the wait.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Threading;
using Replay.Common.Contracts.WmiApi;
using Replay.Common.Contracts.WmiApi.Environment;
using Replay.Common.Contracts.WmiApi.Services;
using Replay.Common.Contracts.WmiApi.Share;
using Replay.Common.Contracts.WmiApi.UserAccounts;
using Replay.Logging;

namespace Replay.Common.Implementation.WmiApi
{
    public class RetriableWmiWrapper : WmiWrapper
    {
        private readonly uint _retryCount;

        private readonly TimeSpan _retryWaitTimeout;

        private readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        public RetriableWmiWrapper(
            IWmi wmi,
            IWmiShare wmiShare,
            IWmiEnvironment wmiEnvironment,
            IWmiServices wmiServices,
            IWmiUserAccounts wmiUserAccounts,
            uint retryCount, 
            TimeSpan retryWaitTimeout)
            : base(wmi, wmiShare, wmiEnvironment, wmiServices, wmiUserAccounts)
        {
            _retryCount = retryCount;
            _retryWaitTimeout = retryWaitTimeout;
        }

        public override IEnumerable<ManagementObject> ExecuteQuery(string query)
        {
            IEnumerable<ManagementObject> resultRows = null;

            // With retryCount 3, the query runs at most three times with two sleeps in between;
            // with 0, the loop never runs and null is returned without any query.
            for (var I = 0; I < _retryCount; ++I)
            {
                try
                {
                    resultRows = base.ExecuteQuery(query);
                    break;
                }
                catch (Exception e)
                {
                    if (I + 1 < _retryCount)
                    {
                        _logger.WarnException(e, "Executing the WMI query error occurred. Retry the query.");
                        Thread.Sleep(_retryWaitTimeout);
                        continue;
                    }

                    // A bare throw keeps the original stack trace.
                    throw;
                }
            }

            return resultRows;
        }
    }
}
