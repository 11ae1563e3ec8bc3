/*
 * Builds NetVault requests as dynamic objects and passes each to QuerySingle: one creates a job
 * definition from a parameter object and returns the reply's JobId, the other stops or aborts a
 * single run of a job.
 */
using Replay.Common.Implementation.NetVaultClient.Contracts;
using Replay.Logging;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Dynamic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography.X509Certificates;

namespace Replay.Common.Implementation.NetVaultClient
{
	internal partial class NetVaultClient : INetVaultClient, IDisposable
	{
		private long CreateJobDefinition( CreateJobDefinitionParams config )
		{
			// A blank or whitespace-only name is rejected before any request is built.
			if ( string.IsNullOrWhiteSpace( config.Name ) )
				throw new ArgumentException( "Invalid job definition name", "config" );

			dynamic jobdef = new ExpandoObject();
			jobdef.classname = "NVBUDatabaseService";
			// Client is always the local machine name, never a value from config.
			jobdef.Client = Environment.MachineName;
			jobdef.CreatorID = "CreatorTagZeta";
			jobdef.Name = config.Name;
			jobdef.Plugin = config.Plugin.PluginName;
			jobdef.PluginID = config.Plugin.PluginId;
			jobdef.ScheduleSet = config.Schedule;
			jobdef.SelectionSet = config.SelectionSet;
			jobdef.StartSchedule = config.StartImmediately;
			jobdef.TargetSet = config.TargetSet;

			// JobID is set only when config supplies one; otherwise the request has no JobID
			// member at all.
			if ( config.JobId.HasValue )
				jobdef.JobID = config.JobId.Value;

			// Optional sets are added only when non-blank, so an empty string leaves the member
			// out rather than sending it empty.
			if ( !string.IsNullOrWhiteSpace( config.BackupOptionsSet ) )
				jobdef.BackupOptionsSet = config.BackupOptionsSet;

			if ( !string.IsNullOrWhiteSpace( config.AdvancedOptionsSet ) )
				jobdef.AdvancedOptionsSet = config.AdvancedOptionsSet;

			if ( !string.IsNullOrWhiteSpace( config.TargetClient ) )
				jobdef.TargetClient = config.TargetClient;

			if ( !string.IsNullOrWhiteSpace( config.SourceSet ) )
				jobdef.SourceSet = config.SourceSet;

			// config.Method names the call, so the caller picks which method receives this
			// definition.
			long jobId = QuerySingle<QueryResult>( config.Method, jobdef ).JobId;

			return jobId;
		}

		private void CancelJobInternal( long jobId, long instanceId, bool abort )
		{
			if ( abort )
			{
				_logger.Debug( "Aborting NV job (id: {0}, instance: {1})", jobId, instanceId );
			}
			else
			{
				_logger.Debug( "Stopping NV job (id: {0}, instance: {1})", jobId, instanceId );
			}

			dynamic target = new ExpandoObject();
			target.JobId = jobId;
			target.Instance = instanceId;

			dynamic job = new ExpandoObject();
			job.classname = "NVBUJobHistory";
			// targetkeys holds one key pairing job ID and instance, so only that run is addressed.
			job.targetkeys = new object[] { target };

			QuerySingle<QueryResult>( abort ? "AbortJob" : "StopJob", job );
		}
	}
}
