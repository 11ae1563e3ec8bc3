/*
 * Reads job progress from a remote service. Each method builds a dynamic request with a class
 * name, no updates, the wanted fields and a filter, sends it as "get" through QuerySingle or
 * QueryData, and reads fields from the result.
 */
using System;
using System.Dynamic;
using System.Globalization;
using Replay.Common.Implementation.NetVaultClient.Contracts;

namespace Replay.Common.Implementation.NetVaultClient
{
    internal partial class NetVaultClient: INetVaultClient, IDisposable
    {
        public long GetTransferRate(long jobId)
        {
            dynamic setfilter = new ExpandoObject();
            setfilter.classname = "NVBUTransfer";
            setfilter.updates = "none";
            setfilter.fields = new[] { "Rate" };
            setfilter.filter = string.Format(CultureInfo.InvariantCulture, "(%JobID = {0})", jobId);

            var networks = QuerySingle<ExpandoObject>("get", setfilter);
            // Rate is read through dynamic binding and converted to long at runtime.
            return networks.Rate;
        }

        public long GetTransferProgress(long jobId, long instanceId)
        {
            dynamic setfilter = new ExpandoObject();
            setfilter.classname = "NVBUActiveSession";
            setfilter.updates = "none";
            setfilter.fields = new[] { "sessionid", "datamoved" };
            var networks = QueryData<ExpandoObject>("get", setfilter);
            foreach (var item in networks)
            {
                string sessionid = item.sessionid;
                // The second and third space-separated tokens are hexadecimal; for example "s 1A
                // 3" matches job 26, instance 3.
                string[] parts = sessionid.Split(' ');
                if (Convert.ToInt32(parts[1], 16) == jobId && Convert.ToInt32(parts[2], 16) == instanceId)
                {
                    return item.datamoved;
                }
            }

            // Zero is returned when no active session matches the job and instance.
            return 0;
        }

        public JobPhaseStatus GetJobPhaseStatus(long jobId, long instanceId)
        {
            dynamic setfilter = new ExpandoObject();
            setfilter.classname = "NVBUPhaseStatus";
            setfilter.updates = "none";
            // The instance id fills both placeholders, so phase 1 rows match whether it is the run
            // or the exit instance.
            setfilter.where = string.Format(CultureInfo.InvariantCulture,
                "jobid = {0} AND phase = 1 AND (runinstance = {1} OR exitinstance = {1})", jobId, instanceId);
            setfilter.fields = new[]
            {
                "phase", "runstarttime", "runstatusmsg", "runstatus", "runinstance", "exitinstance",
                "exitstarttime", "exitstatus", "exitstatusmsg", "exitbytestransferred", "averagesize", "jobid", "title"
            };
            var networks = QuerySingle<JobPhaseStatus>("get", setfilter);
            return networks;
        }
    }
}
