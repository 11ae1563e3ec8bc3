/*
 * Queries and controls NetVault backups and jobs by building ExpandoObject selection sets. Each
 * set names a class, and may add filters, keys or field lists. It is passed with an operation name
 * ("Get", "MediaList", "RunNow") to QueryData or QuerySingle, which return typed results. Stopping
 * and aborting a job share one cancel routine.
 */
using System;
using System.Collections.Generic;
using System.Dynamic;
using Replay.Common.Implementation.NetVaultClient.Contracts;
using Replay.Logging;

namespace Replay.Common.Implementation.NetVaultClient
{
    /// <summary>
    /// Provides access to self-contained SOAP wrappers around NetVault JAPI for .NET
    /// </summary>
    internal partial class NetVaultClient : INetVaultClient, IDisposable
    {
        public IEnumerable<SaveSet> GetSaveSetsOnMedia(string mediaId)
        {
            dynamic selectionSet = new ExpandoObject();
            selectionSet.classname = "NVBUBackup";
            selectionSet.updates = "none";
            // The media id goes into the quoted where clause as given, so "M1" yields "'M1' =
            // any(Media)". The invariant culture keeps the text the same on every locale.
            selectionSet.where = String.Format(System.Globalization.CultureInfo.InvariantCulture, "'{0}' = any(Media)", mediaId);
            return QueryData<SaveSet>("Get", selectionSet);
        }

        public IEnumerable<SaveSetMedia> GetMediaList(long jobId, long instanceId)
        {
            dynamic selectionSet = new ExpandoObject();
            selectionSet.classname = "NVBUBackup";
            selectionSet.jobid = jobId;
            selectionSet.jobinstance = instanceId;
            selectionSet.updates = "none";
            return QueryData<SaveSetMedia>("MediaList", selectionSet);
        }

        public IEnumerable<JobDefinition> GetJobDefinitions()
        {
            dynamic selectionSet = new ExpandoObject();
            selectionSet.classname = "NVBUJobDefinitions";
            selectionSet.updates = "none";
            // Leaves out definitions whose jobtype is 3.
            selectionSet.where = "(jobtype != 3)";
            // Only these six fields are requested, so JobDefinition results carry just these
            // values.
            selectionSet.fields = new string[] { "clientname", "jobid", "jobtype", "title", "selectionsset", "serviceid" };
            return QueryData<JobDefinition>("Get", selectionSet);
        }

        public long RunJob(long jobId)
        {
            _logger.Debug("Running NV job (id: {0})", jobId);
            dynamic history = new ExpandoObject();
            history.JobId = jobId;
            dynamic selectionSet = new ExpandoObject();
            selectionSet.classname = "NVBUJobHistory";
            // RunNow identifies the job through a one-element key array holding an object with
            // JobId.
            selectionSet.targetkeys = new object[] { history };
            // The caller gets only the Instance value of the single result.
            return QuerySingle<QueryResult>("RunNow", selectionSet).Instance;
        }

        public void StopJob(long jobId, long instanceId)
        {
            CancelJobInternal(jobId, instanceId, false);
        }

        public void AbortJob(long jobId, long instanceId)
        {
            // Differs from StopJob only by passing true as the last argument.
            CancelJobInternal(jobId, instanceId, true);
        }
    }
}
