/*
 * Runs SQL Server database attachability checks and records per-instance and per-database progress
 * in one status tree shared across threads. Derived classes supply the instances, the databases
 * and the physical file analysis, and drive the run through CheckInstanceDatabases and the overall
 * state setters. For each instance the code connects, verifies sysadmin rights, then checks each
 * database in turn: it validates log and file presence, may skip the database, and otherwise hands
 * the work to a per-instance check helper. Failures are caught and written into the status tree
 * instead of being thrown to the caller. GetStatus gives readers a copy of that tree.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Threading;
using System.Data;
using System.IO;
using System.Diagnostics.CodeAnalysis;

using Replay.Common.Contracts.Metadata.Sql;
using Replay.Common.Contracts.Metadata.Sql.Base;
using Replay.Common.Contracts.Sql;
using Replay.Common.Implementation.Metadata.Sql;
using Replay.Common.Implementation.Sql.AttachabilityCheck;
using Replay.Common.Implementation.Utilities;
using Replay.Common.Implementation.Utilities.IOWrappers;
using Replay.Localization.Base.Contracts;
using WCFClientBase;
using ConnectionInfo = Replay.Common.Contracts.Sql.ConnectionInfo;
using Replay.Logging;

namespace Replay.Common.Implementation.Sql
{
	public abstract class AttachabilityCheckRunner
	{
		private static ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
		private readonly ISqlInteractionHelperFactory _sqlInteractionHelperFactory;
		private readonly IDatabaseAttachabilityCheckHelperFactory _databaseAttachabilityCheckHelperFactory;

		/// <summary>
		/// Root of the status tree. GetOrCreateInstanceCheckStatus, GetOrCreateDatabaseCheckStatus
		/// and SelectDatabaseStatus take no lock themselves, so every caller of them must already
		/// hold _statusLocker.
		/// </summary>
		private readonly AttachabilityCheckStatus _status = new AttachabilityCheckStatus();
		private readonly object _statusLocker = new object();

		/// <summary>
		/// The limit has two uses: CheckDatabase compares directory paths against it to decide on a
		/// skip, and it is also passed to the check helper.
		/// </summary>
		private const int MaxLengthFileStreamPath = 160;

		protected AttachabilityCheckRunner(ISqlInteractionHelperFactory sqlInteractionHelperFactory, IDatabaseAttachabilityCheckHelperFactory databaseAttachabilityCheckHelperFactory, IFileWrapper fileWrapper, IDirectoryWrapper directoryWrapper)
		{
			_sqlInteractionHelperFactory = sqlInteractionHelperFactory;
			_databaseAttachabilityCheckHelperFactory = databaseAttachabilityCheckHelperFactory;
			// These are defaults that callers may overwrite through the public properties before a
			// check starts: a 5-second connect timeout, a 10-minute execution timeout, a lock
			// timeout of minus one second, 2 retries and 10 detach retries.
			ConnectionTimeout = new TimeSpan(0, 0, 5);
			ExecutionTimeout = new TimeSpan(0, 10, 0);
			SqlDatabaseLockTimeout = new TimeSpan(0, 0, -1);
			MaxRetries = 2;
			MaxDetachRetries = 10;
			SkipCheckWhenFileStreamPathTooLong = false;
			FileWrapper = fileWrapper;
			DirectoryWrapper = directoryWrapper;
		}

		public TimeSpan SqlDatabaseLockTimeout { get; set; }
		public TimeSpan ExecutionTimeout { get; set; }
		public TimeSpan ConnectionTimeout { get; set; }
		public bool UseCurrentIdentityForWindowsAuthentication { get; set; }
		public uint MaxRetries { get; set; }
		public uint MaxDetachRetries { get; set; }
		public bool SkipCheckWhenFileStreamPathTooLong { get; set; }
		public bool NonPooledConnection { get; set; }

		protected IFileWrapper FileWrapper { get; private set; }
		protected IDirectoryWrapper DirectoryWrapper { get; private set; }

		[SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "Not a property")]
		public AttachabilityCheckStatus GetStatus()
		{
			lock (_statusLocker)
			{
				return DataContractCloning.Clone(_status);
			}
		}

		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Shouldn't throw provide exception information to caller")]
		protected void CheckInstanceDatabases(InstanceBase instance, InstanceCredentials credentials, SqlServerVersion version, CancellationToken cancellationToken)
		{
			// The state write in the finally block happens outside _statusLocker. It relies on
			// each instance being checked by one thread at a time.
			InstanceCheckStatus instanceCheckStatus;
			lock (_statusLocker)
			{
				// An instance record is created on first sight. Later database records for the
				// same instance name attach to this same entry.
				instanceCheckStatus = GetOrCreateInstanceCheckStatus(instance);
				instanceCheckStatus.State = AttachabilityCheckState.Running;
			}
			try
			{
				ConnectionInfo connectionInfo = ServerConnectionHelper.ToConnectionInfo(credentials);
				connectionInfo.Version = version;

				using (ISqlInteractionHelper sqlInteractionHelper = _sqlInteractionHelperFactory.Create(connectionInfo, ConnectionTimeout, UseCurrentIdentityForWindowsAuthentication,
					ExecutionTimeout, SqlDatabaseLockTimeout, NonPooledConnection))
				{
					// TryConnectAsSysadmin has already recorded the reason when it returns false.
					// The return still passes through finally, which marks the instance Finished.
					if (!TryConnectAsSysadmin(instance, credentials, sqlInteractionHelper))
					{
						return;
					}
					CheckDatabases(instance, sqlInteractionHelper, cancellationToken);
				}
			}
			catch (Exception exception)
			{
				// Errors reach this point from building the connection info, creating or disposing
				// the helper, or enumerating databases. Exceptions from a single database are
				// caught in CheckDatabases and do not reach here.
				OnInstanceCheckFailed(instance.Name, exception.Message, exception);
			}
			finally
			{
				instanceCheckStatus.State = AttachabilityCheckState.Finished;
			}
		}

		protected void OnInstanceCheckFailed(string name, string message, Exception connectionError = null)
		{
			lock (_statusLocker)
			{
				// The record is only looked up here, never created. If no record with this name
				// exists, the failure is not recorded.
				InstanceCheckStatus instanceCheckStatus = _status.Instances.FirstOrDefault(i => i.InstanceName == name);
				if (instanceCheckStatus != null)
				{
					instanceCheckStatus.State = AttachabilityCheckState.Finished;
					instanceCheckStatus.FailureReason = message;
					instanceCheckStatus.FailureException = new ServerError(connectionError);
				}
			}
		}

		protected void OnDatabaseCheckStarted(InstanceBase instance, DatabaseBase database)
		{
			lock (_statusLocker)
			{
				DatabaseCheckStatus databaseCheckStatus = GetOrCreateDatabaseCheckStatus(instance, database);
				databaseCheckStatus.State = AttachabilityCheckState.Running;
			}
		}

		protected void OnDatabaseCheckFailed(InstanceBase instance, DatabaseBase database, string failureReason, Exception failureException = null)
		{
			lock (_statusLocker)
			{
				DatabaseCheckStatus databaseCheckStatus = GetOrCreateDatabaseCheckStatus(instance, database);
				databaseCheckStatus.State = AttachabilityCheckState.Finished;
				databaseCheckStatus.FailureReason = failureReason;
				databaseCheckStatus.FailureException = new ServerError(failureException);
				// The flag is true only for a DatabaseFileIsMissedException, which CheckDatabase
				// throws when AnalyzeDatabaseFilePhysicalPaths reports missing files.
				databaseCheckStatus.IsDatabaseFileMissed = failureException is DatabaseFileIsMissedException;
			}
		}

		protected virtual void OnDatabaseCheckSucceeded(string instanceName, string databaseName)
		{
			lock (_statusLocker)
			{
				// SelectDatabaseStatus uses Single, so the record must already exist, normally
				// created by OnDatabaseCheckStarted. A missing or duplicated record throws
				// InvalidOperationException instead of returning null.
				DatabaseCheckStatus databaseCheckStatus = SelectDatabaseStatus(instanceName, databaseName);
				if (databaseCheckStatus != null)
				{
					databaseCheckStatus.State = AttachabilityCheckState.Finished;
				}
			}
		}

		protected void FailAttachabilityCheck(Exception exception)
		{
			_logger.ErrorException(exception, "Attachability check failed");

			// Every selected instance and each of its databases is marked Finished with the same
			// exception, and any records that are missing are created. The lock is released before
			// the database loop because OnDatabaseCheckFailed takes it again.
			IEnumerable<InstanceBase> instances = SelectInstances();
			foreach (InstanceBase instance in instances)
			{
				lock (_statusLocker)
				{
					InstanceCheckStatus instanceCheckStatus = GetOrCreateInstanceCheckStatus(instance);
					instanceCheckStatus.State = AttachabilityCheckState.Finished;
					instanceCheckStatus.FailureReason = exception.Message;
					instanceCheckStatus.FailureException = new ServerError(exception);
				}

				IEnumerable<DatabaseBase> databases = SelectDatabases(instance);
				foreach (DatabaseBase database in databases)
				{
					OnDatabaseCheckFailed(instance, database, exception.Message, exception);
				}
			}
		}

		protected abstract IEnumerable<InstanceBase> SelectInstances();
		protected abstract IEnumerable<DatabaseBase> SelectDatabases(InstanceBase instance);
		/// <summary>
		/// Implementations fill the three collections. Any entry left in missedFiles makes
		/// CheckDatabase fail the database. The paths and mount roots are passed on to the check
		/// helper.
		/// </summary>
		protected abstract void AnalyzeDatabaseFilePhysicalPaths(InstanceBase instance, DatabaseBase database, ICollection<string> databaseFilePaths, ICollection<string> missedFiles, HashSet<string> mountedRootPaths);

		#region Status
		protected void SetRunningState()
		{
			lock (_statusLocker)
			{
				_status.State = AttachabilityCheckState.Running;
			}
		}

		protected void SetFinishedState()
		{
			lock (_statusLocker)
			{
				_status.State = AttachabilityCheckState.Finished;
			}
		}

		#endregion

		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Shouldn't throw provide exception information to caller")]
		private bool TryConnectAsSysadmin(InstanceBase instance, InstanceCredentials credentials, ISqlInteractionHelper sqlInteractionHelper)
		{
			// A connection exception is stored with the failure. A missing sysadmin role has no
			// exception, so that case records a ServerError built from null.
			try
			{
				sqlInteractionHelper.Connect();
			}
			catch (Exception exception)
			{
				string errorMessage = SafeFormatter.Format(SqlLocalization.Culture, SqlLocalization.FailedToConnectToSQLServerInstance, credentials.InstanceName);
				OnInstanceCheckFailed(instance.Name, errorMessage, exception);
				return false;
			}

			if (!sqlInteractionHelper.IsConnectedUnderSysadminPermissions())
			{
				string errorMessage = SafeFormatter.Format(SqlLocalization.Culture, SqlLocalization.UserDoesnotHaveSystemAdministratorServerRoleOnSQLServer, credentials.UserName, credentials.InstanceName);
				OnInstanceCheckFailed(instance.Name, errorMessage);
				return false;
			}
			return true;
		}

		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Shouldn't throw provide exception information to caller")]
		private void CheckDatabases(InstanceBase instance, ISqlInteractionHelper sqlInteractionHelper, CancellationToken cancellationToken)
		{
			// One helper is created per instance and reused for all of its databases.
			IDatabaseAttachabilityCheckHelper databaseAttachabilityCheckHelper = _databaseAttachabilityCheckHelperFactory.Create();

			IEnumerable<DatabaseBase> databases = SelectDatabases(instance);
			foreach (DatabaseBase database in databases)
			{
				OnDatabaseCheckStarted(instance, database);

				try
				{
					CheckDatabase(instance, cancellationToken, database, databaseAttachabilityCheckHelper, sqlInteractionHelper);
					// Success is reported whenever CheckDatabase returns without throwing, and
					// that includes both skip paths. A skipped database therefore ends Finished
					// with its SkipReason set.
					OnDatabaseCheckSucceeded(instance.Name, database.Name);
				}
				catch (Exception exception)
				{
					OnDatabaseCheckFailed(instance, database, exception.Message, exception);
				}
			}
		}

		private void CheckDatabase(InstanceBase instance, CancellationToken cancellationToken, DatabaseBase database, IDatabaseAttachabilityCheckHelper databaseAttachabilityCheckHelper, ISqlInteractionHelper sqlInteractionHelper)
		{
			// A database in a secondary availability replica role is skipped instead of failed.
			if (database.IsSecondaryRoleDatabase())
			{
				_logger.Debug("Skipping attachability check for database '{0}' because availability replica role is '{1}' and there is no info about log files.", database.Name, database.AvailabilityReplicaRole.ToString());
				SetDatabaseAttachabilitySkipped(instance.Name, database.Name, SqlLocalization.DatabaseAvailabilityGroupRoleIsNotPrimary);
				return;
			}

			// The exception thrown here is caught in CheckDatabases and recorded as a database
			// failure.
			if (!database.LogFiles.Any())
			{
				throw new DatabaseAttachabilityCheckFailedException(
					SafeFormatter.Format(SqlLocalization.Culture, SqlLocalization.AttachabilityCheckFailedForSQLDatabaseWithoutLogs, database.Name, instance.Name));
			}

			var databaseFilePaths = new List<string>();
			var missedFiles = new List<string>();
			var mountedRootPaths = new HashSet<string>();

			AnalyzeDatabaseFilePhysicalPaths(instance, database, databaseFilePaths, missedFiles, mountedRootPaths);

			if (missedFiles.Count == 0)
			{
				// Only paths longer than 160 characters that exist as directories count, and they
				// are checked on the real file system. For example, a 200-character FILESTREAM
				// directory matches, but a 200-character .mdf file path does not, because
				// Directory.Exists is false for files.
				string pathTooLong = databaseFilePaths.FirstOrDefault(path => path.Length > MaxLengthFileStreamPath && Directory.Exists(path));
				// When a path is too long but the skip flag is off, the full check still runs and
				// the helper receives the limit.
				if (pathTooLong != null && SkipCheckWhenFileStreamPathTooLong)
				{
					_logger.Debug("Skipping attachability check for database '{0}'. The path '{1}' is too long. Maximum length is {2} symbols.", database.Name, pathTooLong, MaxLengthFileStreamPath);
					SetDatabaseAttachabilitySkipped(instance.Name, database.Name,
						SafeFormatter.Format(SqlLocalization.Culture, SqlLocalization.FileStreamPathTooLong, MaxLengthFileStreamPath));
				}
				else
				{
					databaseAttachabilityCheckHelper.CheckDatabase(
						database.Name,
						instance.Name,
						sqlInteractionHelper,
						databaseFilePaths,
						cancellationToken,
						MaxRetries,
						MaxDetachRetries,
						MaxLengthFileStreamPath,
						mountedRootPaths);
				}
			}
			else
			{
				// The message lists the missing files separated by commas. The exception type
				// makes OnDatabaseCheckFailed set IsDatabaseFileMissed.
				var exception = new Contracts.Sql.DatabaseFileIsMissedException(
					SafeFormatter.Format(SqlLocalization.Culture, SqlLocalization.AttachabilityCheckFailedBecauseOfMissingFileForDatabase, database.Name, instance.Name,
						String.Join(", ", missedFiles)));
				throw exception;
			}
		}

		private InstanceCheckStatus GetOrCreateInstanceCheckStatus(InstanceBase instance)
		{
			// SingleOrDefault throws if two records share the instance name, so names must stay
			// unique within _status.Instances.
			InstanceCheckStatus instanceCheckStatus = _status.Instances.SingleOrDefault(i => i.InstanceName == instance.Name);
			if (instanceCheckStatus == null)
			{
				instanceCheckStatus = new InstanceCheckStatus
				{
					InstanceName = instance.Name
				};
				_status.Instances.Add(instanceCheckStatus);
			}
			return instanceCheckStatus;
		}

		private DatabaseCheckStatus GetOrCreateDatabaseCheckStatus(InstanceBase instance, DatabaseBase database)
		{
			InstanceCheckStatus instanceCheckStatus = GetOrCreateInstanceCheckStatus(instance);

			// Database records are matched by name within their instance only, so the same
			// database name under two instances gives two separate records.
			DatabaseCheckStatus databaseCheckStatus = instanceCheckStatus.Databases.SingleOrDefault(d => d.DatabaseName == database.Name);
			if (databaseCheckStatus == null)
			{
				databaseCheckStatus = new DatabaseCheckStatus
				{
					DatabaseName = database.Name
				};
				instanceCheckStatus.Databases.Add(databaseCheckStatus);
			}
			return databaseCheckStatus;
		}

		private DatabaseCheckStatus SelectDatabaseStatus(string instanceName, string databaseName)
		{
			DatabaseCheckStatus databaseCheckStatus = _status.Instances.Where(i => i.InstanceName == instanceName).SelectMany(i => i.Databases).Single(d => d.DatabaseName == databaseName);
			return databaseCheckStatus;
		}

		/// <summary>
		/// Only SkipReason is written here. The Finished state comes afterwards from
		/// OnDatabaseCheckSucceeded, once CheckDatabase returns.
		/// </summary>
		private void SetDatabaseAttachabilitySkipped(string instanceName, string databaseName, string skipReason)
		{
			lock (_statusLocker)
			{
				DatabaseCheckStatus databaseCheckStatus = SelectDatabaseStatus(instanceName, databaseName);
				if (databaseCheckStatus != null)
				{
					databaseCheckStatus.SkipReason = skipReason;
				}
			}
		}
	}
}
