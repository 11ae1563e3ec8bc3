/*
 * Builds each request as a dynamic ExpandoObject condition naming a class, its fields and a
 * filter, then passes it with an operation name to QueryData or QuerySingle. The job log, advanced
 * backup option sets and removable media come back as typed sequences, and a job definition is
 * deleted by key.
 */
namespace Replay.Common.Implementation.NetVaultClient
{
  using Replay.Common.Implementation.NetVaultClient.Contracts;
  using System;
  using System.Collections.Generic;
  using System.Dynamic;
  using System.Globalization;

  internal partial class NetVaultClient : INetVaultClient, IDisposable
  {
    /// <inheritdoc />
    public IEnumerable<JobHistory> GetJobLog(long jobId, long instanceId)
    {
      dynamic condition = new ExpandoObject();
      condition.classname = "NVBULogDBMessage";
      condition.updates = "none";
      // Invariant culture keeps the ids as plain digits, so jobId 42 and instanceId 3 give
      // "(sessionjobid = 42 AND sessioninstance = 3)".
      condition.where = string.Format(
        CultureInfo.InvariantCulture,
        "(sessionjobid = {0} AND sessioninstance = {1})",
        jobId,
        instanceId);
      condition.fields = new[]
      {
        "classstring",
        "creationdatestring",
        "messagetext",
        "warnlevel",
        "serviceid"
      };
      return QueryData<JobHistory>("GET", condition);
    }

    /// <inheritdoc />
    public void DeleteJobDefinition(long jobId)
    {
      dynamic @params = new ExpandoObject();
      @params.JobId = jobId;
      dynamic condition = new ExpandoObject();
      condition.classname = "NVBUJobHistory";
      // The key list holds one object whose JobId names the job to delete.
      condition.targetkeys = new[] { @params };
      // The returned result is discarded.
      QuerySingle<QueryResult>("DeleteJob", condition);
    }

    /// <inheritdoc />
    public IEnumerable<BackupJobAdvancedOption> GetBackupJobAdvancedOptions()
    {
      dynamic condition = new ExpandoObject();
      condition.classname = "NVBUAdvancedOptionSet";
      condition.fields = new[]
      {
        "SetName"
      };
      condition.settype = "backup";
      // Keeps sets that were not auto-created, plus the default set even when it was.
      condition.where = "(autocreated='false' OR SetName='Default Advanced Backup Options')";

      return QueryData<BackupJobAdvancedOption>("get", condition);
    }

    /// <inheritdoc />
    public IEnumerable<RemovableMedia> GetMediaInfo()
    {
      dynamic condition = new ExpandoObject();
      condition.classname = "NVBURemovableMedia";
      condition.updates = "none";
      var result = QueryData<RemovableMedia>("Get", condition);
      return result;
    }

  }
}
