/*
 * Wraps one lazily opened Oracle connection, built from a ConnectionInfo, and sends metadata
 * queries through an IOracleMetadataRetriever. Every public query first calls Connect. Connect
 * creates the connection through the factory once and reuses it on later calls. Creation failures
 * are logged and turned into an InvalidOperationException with a localized message. That message
 * is chosen from the Oracle error number, the host and the authentication mode.
 * FillOracleInstanceMetadata copies instance and database details into an object the caller
 * supplies, and Dispose releases the connection.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using Oracle.ManagedDataAccess.Client;
using Replay.Common.Contracts.Metadata.Oracle;
using Replay.Common.Contracts.Metadata.Oracle.Enums;
using Replay.Common.Contracts.Oracle;
using Replay.Common.Contracts.Oracle.OracleExceptions;
using Replay.Common.Contracts.Win32Api;
using Replay.Common.Implementation.Metadata;
using Replay.Common.Implementation.Metadata.Oracle;
using Replay.Localization.Base.Contracts;
using Replay.Logging;

namespace Replay.Common.Implementation.Oracle
{
	/// <summary>
	/// Helper class for oracle administration
	/// </summary>
	public class OracleInteractionHelper : IOracleInteractionHelper
	{
		/// <summary>
		/// Oracle error numbers that FormatOracleConnectionException compares against
		/// OracleException.Number to pick a specific message.
		/// </summary>
		private const int WrongCredentialsError = 1017;
		private const int NoListenetError = 12541;

		private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

		private readonly IOracleConnectionFactory _oracleConnectionFactory;
		private readonly IOracleMetadataRetriever _oracleMetadataRetriever;
		private readonly ConnectionInfo _connectionInfo;
		private readonly MetadataPathHelper _metadataPathHelper;

		private bool _disposed;
		/// <summary>
		/// Null until Connect succeeds; after that, every query method shares this one connection.
		/// </summary>
		private OracleConnection _oracleConnection;

		/// <summary>
		/// Only stores dependencies; no connection is opened until the first Connect call. The
		/// MetadataPathHelper shares the class logger and is passed to all four file-list queries.
		/// </summary>
		public OracleInteractionHelper(ConnectionInfo connectionInfo, IOracleConnectionFactory oracleConnectionFactory, IOracleMetadataRetriever oracleMetadataRetriever, IWin32 win32)
		{
			_connectionInfo = connectionInfo;
			_oracleConnectionFactory = oracleConnectionFactory;
			_oracleMetadataRetriever = oracleMetadataRetriever;
			_metadataPathHelper = new MetadataPathHelper(win32, _logger);
		}

		/// <summary>
		/// Gives subclasses the lazily created connection; it is null before Connect has succeeded.
		/// </summary>
		protected OracleConnection Connection
		{
			get { return _oracleConnection; }
		}

		[SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "It's ok")]
		public void Connect()
		{
			// Once a connection has been created, later calls return here and reuse it.
			if (_oracleConnection != null)
			{
				return;
			}
			try
			{
				_oracleConnection = _oracleConnectionFactory.Create(_connectionInfo);
			}
			catch (AggregateException ex)
			{
				// Only the first OracleConnectionFailedException found matters.
				// HandleConnectionException always throws, so the loop stops there.
				foreach (Exception innerEx in ex.InnerExceptions)
				{
					var connectionFailedEx = innerEx as OracleConnectionFailedException;
					if (connectionFailedEx != null)
					{
						//	Handle single connection retry exception
						var oracleEx = connectionFailedEx.InnerException as OracleException;
						// The message depends on the wrapped OracleException's error number, the
						// host and the authentication mode.
						string message = FormatOracleConnectionException(oracleEx, _connectionInfo);
						HandleConnectionException(connectionFailedEx, message);
					}
				}

				// Reached only when no inner exception is an OracleConnectionFailedException;
				// rethrows the original AggregateException with its stack trace kept.
				throw;
			}
			catch (Exception ex)
			{
				// The InvalidOperationException thrown from the AggregateException handler above
				// does not reach this clause, because sibling catch clauses only cover the try
				// block. Other failures get a generic message naming the SID, the user and the
				// authentication mode.
				string message = SafeFormatter.Format(OracleLocalization.Culture, OracleLocalization.OracleInstanceUnavailable, _connectionInfo.InstanceSid, _connectionInfo.UserName,
													  _connectionInfo.UseWindowsAuthentication ? OracleLocalization.WindowsAuthentication : OracleLocalization.OracleAuthentication);

				HandleConnectionException(ex, message);
			}
		}

		public void FillOracleInstanceMetadata(OracleInstance instance)
		{
			Connect();

			// A null instance is treated as an error, and the caller's object is left unchanged.
			OracleInstance currentInstance = _oracleMetadataRetriever.GetInstance(_oracleConnection);
			if (currentInstance == null)
			{
				throw new InvalidOperationException("Non-null object expected");
			}
			instance.Index = currentInstance.Index;
			instance.Version = currentInstance.Version;
			instance.Status = currentInstance.Status;
			// If the retriever returns null, instance.Database becomes null and no file or
			// sequence details are fetched.
			instance.Database = _oracleMetadataRetriever.GetDatabase(_oracleConnection);
			if (instance.Database != null)
			{
				// IsContainer must be set before the pluggable-database check below. Both calls
				// use the Version copied above.
				instance.Database.IsContainer = _oracleMetadataRetriever.IsContainerDatabase(_oracleConnection, instance.Version);
				instance.Database.ControlFiles = _oracleMetadataRetriever.GetControlFiles(_oracleConnection, _metadataPathHelper);
				instance.Database.DataFiles = _oracleMetadataRetriever.GetDataFiles(_oracleConnection, _metadataPathHelper);
				instance.Database.LogFiles = _oracleMetadataRetriever.GetLogFiles(_oracleConnection, _metadataPathHelper);
				instance.Database.ArchiveLogs = _oracleMetadataRetriever.GetArchiveLogFiles(_oracleConnection, _metadataPathHelper);
				instance.Database.LastLogFileSequenceNumber = _oracleMetadataRetriever.GetLastLogFileSequenceNumber(_oracleConnection);
				if (instance.Database.IsContainer)
				{
					instance.Database.PluggableDatabases = _oracleMetadataRetriever.GetPluggableDatabases(_oracleConnection, instance.Version);
				}
			}
		}

		public bool IsBackupModeEnabled()
		{
			Connect();
			return _oracleMetadataRetriever.IsBackupModeEnabled(_oracleConnection);
		}

		public bool IsDatabaseMountedButNotOpened()
		{
			Connect();
			OracleDatabase db = _oracleMetadataRetriever.GetDatabase(_oracleConnection);
			// A missing database yields false rather than an exception.
			if (db != null)
			{
				return db.OpenMode == DatabaseOpenMode.Mounted;
			}
			return false;
		}

		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		public bool IsConnectedUnderSysadminPermissions()
		{
			Connect();
			// Passes the configured UserName, so the retriever checks that account's privileges.
			return _oracleMetadataRetriever.IsSysPrivileges(_oracleConnection, _connectionInfo.UserName);
		}

		public ulong GetEstimatedOracleBaseBackupMaxSize()
		{
			Connect();
			ulong res = _oracleMetadataRetriever.GetEstimatedOracleBaseBackupMaxSize(_oracleConnection);
			return res;
		}

		public ulong GetEstimatedOracleIncrementalBackupMaxSize()
		{
			Connect();
			return _oracleMetadataRetriever.GetEstimatedOracleIncrementalBackupMaxSize(_oracleConnection);
		}

		[SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "I want method")]
		public long GetLastLogSequenceNumber()
		{
			Connect();
			return _oracleMetadataRetriever.GetLastLogFileSequenceNumber(_oracleConnection);
		}

		/// <summary>
		/// Delegates the SCN-to-time lookup to the retriever over the shared connection.
		/// </summary>
		public DateTime GetTimeByScn(long scn)
		{
			Connect();
			return _oracleMetadataRetriever.GetTimeByScn(_oracleConnection, scn);
		}

		[SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "I want method")]
		public long GetFirstLogSequenceNumber()
		{
			Connect();
			return _oracleMetadataRetriever.GetFirstLogFileSequenceNumber(_oracleConnection);
		}

		[SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "Let it be a method")]
		public long GetCurrentScn()
		{
			Connect();
			return _oracleMetadataRetriever.GetCurrentScn(_oracleConnection);
		}

		[SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "Let it be a method")]
		public long GetScnOfNextArchivedLog()
		{
			Connect();
			return _oracleMetadataRetriever.GetScnOfNextArchivedLog(_oracleConnection);
		}

		/// <summary>
		/// Only the public Dispose calls this, always with true. _disposed makes repeated calls do
		/// nothing.
		/// </summary>
		private void Dispose(bool disposing)
		{
			if (!_disposed)
			{
				if (disposing)
				{
					if (_oracleConnection != null)
					{
						_oracleConnection.Dispose();
					}
				}
				_disposed = true;
			}
		}

		private static string FormatOracleConnectionException(OracleException exception, ConnectionInfo connectionInfo)
		{
			// Checks run in order, most specific first: missing connection info, a local instance
			// that is not running, then the error number.
			if (connectionInfo == null)
			{
				return OracleLocalization.OracleInstanceUnavailable;
			}
			if (exception == null)
			{
				throw new ArgumentNullException("exception");
			}
			// The host counts as local only when HostName equals this machine's name or the
			// literal "localhost". The comparison is ordinal and case-sensitive, so "LOCALHOST" or
			// an IP address skips the service check.
			if ((connectionInfo.HostName == Environment.MachineName || connectionInfo.HostName == "localhost") && !OracleInteractor.IsOracleInstanceRunning(connectionInfo.InstanceSid))
			{
				// Formatted with the invariant culture, unlike the other messages, which use
				// OracleLocalization.Culture.
				return SafeFormatter.Format(CultureInfo.InvariantCulture, OracleLocalization.OracleInstanceServiceNotRuning, connectionInfo.InstanceSid);
			}
			switch (exception.Number)
			{
				case WrongCredentialsError:
					// With Windows authentication the message names both authentication modes
					// instead of the user.
					if (connectionInfo.UseWindowsAuthentication)
					{
						return SafeFormatter.Format(OracleLocalization.Culture, OracleLocalization.WrongInstanceCredentialsErrorOsAuth, connectionInfo.InstanceSid, OracleLocalization.WindowsAuthentication, OracleLocalization.OracleAuthentication);
					}
					return SafeFormatter.Format(OracleLocalization.Culture, OracleLocalization.WrongInstanceCredentialsErrorOracleAuth, connectionInfo.InstanceSid, connectionInfo.UserName);
				case NoListenetError://no listener
					return SafeFormatter.Format(OracleLocalization.Culture, OracleLocalization.NoListenerError, connectionInfo.InstanceSid, connectionInfo.Port);
				// Any other error number falls back to the provider's own message text.
				default:
					return exception.Message;
			}
		}

		/// <summary>
		/// Logs a warning and then always throws, keeping the original exception as InnerException,
		/// so callers never continue past it.
		/// </summary>
		private static void HandleConnectionException(Exception ex, string message)
		{
			_logger.WarnException(ex, message);
			throw new InvalidOperationException(message, ex);
		}
	}
}
