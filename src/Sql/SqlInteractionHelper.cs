/*
 * Reads metadata from an SQL Server instance through SMO and runs database operations on it:
 * attach, detach, kill processes, take offline, drop and remove replication. Every public member
 * first calls Connect. Connect builds a ThreadLocal<Server> under a lock and maps connection
 * failures to localized messages, which are thrown as InvalidOperationException. Each thread then
 * works through its own Server. Metadata comes either per database through ISqlMetadataRetriever
 * in parallel, or from one batched query whose result sets are parsed in a fixed order; each path
 * read goes through MetadataPathHelper for its display path and volume. Dispose disconnects every
 * thread's Server and disposes the impersonators.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Data;
using Microsoft.Data.SqlClient;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Security.Principal;
using System.Threading;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using Replay.Common.Containers.Implementation.Collections;
using Replay.Common.Contracts.CollectionAlgorithms;
using Replay.Common.Contracts.Exceptions;
using Replay.Common.Contracts.Metadata.Sql;
using Replay.Common.Contracts.Metadata.Sql.Base;
using Replay.Common.Contracts.Sql;
using Replay.Common.Contracts.Utilities.Impersonation;
using Replay.Common.Contracts.Win32Api;
using Replay.Common.Implementation.Metadata;
using Replay.Common.Implementation.Metadata.Sql;
using Replay.Common.Implementation.Utilities;
using Replay.Common.Implementation.Utilities.CollectionAlgorithms;
using Replay.Common.Implementation.Utilities.Impersonation;
using Replay.Localization.Base.Contracts;
using Replay.Logging;
using SafeFormatter = Replay.Localization.Base.Contracts.SafeFormatter;
using Database = Replay.Common.Contracts.Metadata.Sql.Database;
using DatabaseCollection = Replay.Common.Contracts.Metadata.Sql.DatabaseCollection;
using SqlServerVersion = Replay.Common.Contracts.Metadata.Sql.SqlServerVersion;
using FileGroup = Replay.Common.Contracts.Metadata.Sql.Base.FileGroup;
using DataFile = Replay.Common.Contracts.Metadata.Sql.Base.DataFile;
using AvailabilityReplicaRole = Replay.Common.Contracts.Metadata.Sql.Base.AvailabilityReplicaRole;

namespace Replay.Common.Implementation.Sql
{
    /// <summary>
    /// SQL Server interaction helper.
    /// </summary>
    /// <seealso cref="SqlInteractionHelper"/>
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = @"It's because of different types of exceptions")]
    public sealed class SqlInteractionHelper : ISqlInteractionHelper, IDisposable
    {
        #region Const

        /// <summary>
        /// Name of the synthetic default file group. It is built for inaccessible databases and for
        /// data files whose data space id matches no file group read earlier.
        /// </summary>
        private const string ImaginaryFileGroupName = "PRIMARY";

        /// <summary>
        /// Values compared with SqlException.Number in FormatSqlConnectionException. Each pair of
        /// "Unavailable" constants maps to the same localized message, and any number not listed
        /// falls back to the server's own message text.
        /// </summary>
        private const int WrongCredentialsError = 18456;
        private const int UnavailableError = 2;
        private const int UnavailableError2 = 53;
        private const int UnavailableWithTcpError = 5;
        private const int UnavailableWithTcpError2 = 87;
        private const int WrongConfigurationError = 22001;

        /// <summary>
        /// Native error code checked on a Win32Exception in Connect. It is the only Win32 code that
        /// gets the localized wrong-credentials message; other codes are rethrown unchanged.
        /// </summary>
        private const int WrongCreadentialsWindowsAuthError = 1326;

        /// <summary>
        /// Value of the Synchronization_Health column that counts as healthy. Any other value sets
        /// IsAvailabilitySynchronizationError on the database.
        /// </summary>
        private const int HealthySynchronizationHealth = 2;

        /// <summary>
        /// Labels passed with each path to GetVolumeNameByFileName. PathType is always the second
        /// label, and the first one names the kind of path being resolved.
        /// </summary>
        private const string InstallPathType = "install";
        private const string PathType = "SQL";
        private const string DatabaseLogFile = "database log file";
        private const string FullTextCatalogRoot = "full text catalog root";
        private const string LogFile = "log file";
        private const string FileGroupDataFile = "file group data file";
        private const string FullTextCatalogLocation = "full text catalog location";
        private const string DataFile = "data file";

        #endregion

        #region Fields

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Serializes only the GetDatabaseName call made from parallel PLINQ workers in
        /// GetDatabaseMetadata.
        /// </summary>
        private readonly object _lock = new object();
        /// <summary>
        /// Guards the one-time creation of _sqlInstance and the first connection in Connect.
        /// </summary>
        private readonly object _connectLocker = new object();

        private readonly IWin32 _win32;

        private readonly IServerConnectionFactory _serverConnectionFactory;

        private readonly ConnectionInfo _connectionInfo;
        private readonly TimeSpan _connectionTimeout;
        private readonly bool _useCurrentIdentityForWindowsAuthentication;
        private readonly TimeSpan _executionTimeout;
        private readonly TimeSpan _sqlDatabaseLockTimeout;
        private readonly bool _nonPooledConnection;

        private readonly ISqlMetadataRetriever _sqlMetadataRetriever;

        /// <summary>
        /// Instance names whose failure has already been logged as a warning, so that
        /// HandleConnectionException logs repeats only as traces. ExecuteQuery adds to it too. It
        /// is a plain Collection, so duplicates can be added and Contains compares names with
        /// ordinal string equality.
        /// </summary>
        private readonly ICollection<string> _instancesWhoseAuthenticationErrorLogged;

        /// <summary>
        /// Impersonators created by the per-thread Server factory. Under Windows authentication
        /// with explicit credentials, each thread that builds a Server adds one, and they are kept
        /// here so Dispose can release them all.
        /// </summary>
        private readonly ConcurrentList<Impersonator> _impersonators;
        private readonly MetadataPathHelper _metadataPathHelper;

        /// <summary>
        /// Null until the first Connect and again after Dispose. Once it is set, each thread gets
        /// its own Server the first time it reads Value, which runs the factory built in Connect.
        /// </summary>
        private ThreadLocal<Server> _sqlInstance;
        private bool _disposed;

        /// <summary>
        /// First connection created by the factory. The threads that build a Server after it
        /// receive a connected copy of it instead.
        /// </summary>
        private ServerConnection _serverConnection;

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="SqlInteractionHelper"/> class.
        /// Initialized a new instance of the <see cref="SqlInteractionHelper"/> class.
        /// Provides methods which allow to work with SQL Server instances.
        /// </summary>
        /// <param name="connectionInfo">Information about connection with SQL server instance.</param>
        /// <param name="connectionTimeout">Connection timeout.</param>
        /// <param name="useCurrentIdentityForWindowsAuthentication">Impersonate the windows credentials if specified.</param>
        /// <param name="executionTimeout">Execution timeout.</param>
        /// <param name="sqlDatabaseLockTimeout">How long SQL server should wait for exclusive database lock.</param>
        /// <param name="nonPooledConnection">A value indicating whether connection should be non-pooled or not</param>
        /// <param name="sqlMetadataRetriever">Retriever of metadata of SQL Server instance</param>
        /// <param name="win32">Win32 operations contract.</param>
        /// <param name="serverConnectionFactory">Factory to create instances of <see cref="IServerConnectionFactory"/>, which create connections to sql server on fly</param>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = @"Need to format error message for any exception")]
        public SqlInteractionHelper(
            ConnectionInfo connectionInfo,
            TimeSpan connectionTimeout,
            bool useCurrentIdentityForWindowsAuthentication,
            TimeSpan executionTimeout,
            TimeSpan sqlDatabaseLockTimeout,
            bool nonPooledConnection,
            ISqlMetadataRetriever sqlMetadataRetriever,
            IWin32 win32,
            IServerConnectionFactory serverConnectionFactory)
        {
            (this._connectionInfo) = (connectionInfo);
            (this._connectionTimeout) = (connectionTimeout);
            (this._useCurrentIdentityForWindowsAuthentication) = (useCurrentIdentityForWindowsAuthentication);
            (this._executionTimeout) = (executionTimeout);
            (this._sqlDatabaseLockTimeout) = (sqlDatabaseLockTimeout);
            (this._nonPooledConnection) = (nonPooledConnection);
            (this._sqlMetadataRetriever) = (sqlMetadataRetriever);
            (this._win32) = (win32);
            (this._serverConnectionFactory) = (serverConnectionFactory);

            // Both start empty; the logged-instance set only grows and is never cleared.
            _instancesWhoseAuthenticationErrorLogged = new Collection<string>();
            _impersonators = new ConcurrentList<Impersonator>();

            // The path helper shares the injected Win32 contract and the class logger, and turns
            // raw paths into stored paths, display paths and volume names.
            _metadataPathHelper = new MetadataPathHelper(_win32, _logger);
        }

        #endregion

        #region Properties

        #region Implementation of ISqlInteractionHelper

        /// <summary>
        /// Gets current instance's account name.
        /// </summary>
        public string InstanceAccount
        {
            // Connect guarantees _sqlInstance exists. Reading Value then yields the Server of the
            // calling thread, creating and connecting it first if this thread has none yet.
            get
            {
                Connect();

                return _sqlInstance.Value.ServiceAccount;
            }
        }

        /// <summary>
        /// Gets SQL server instance's edition.
        /// </summary>
        public Edition EngineEdition
        {
            // Same pattern as InstanceAccount: connect if needed, then read from this thread's
            // Server.
            get
            {
                Connect();

                return _sqlInstance.Value.EngineEdition;
            }
        }

        #endregion

        #endregion

        #region Methods

        #region Implementation of ISqlInteractionHelper

        /// <summary>
        /// Connects to SQL server.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Need to format error message for any exception")]
        [SuppressMessage("Microsoft.Performance", "CA1804:RemoveUnusedLocals", MessageId = "tmp", Justification = "Use the variable to create instance of ms sql server for current thread")]
        public void Connect()
        {
            //_sqlInstance.Value is ThreadLocal and calling Connect() from multiple threads may cause exception like ConnectionException
            //thats why i am using lock here.
            if (_sqlInstance != null)
            {
                // Fast path once the ThreadLocal exists. It does not mean this thread's Server is
                // connected; that happens when Value is first read on this thread. If an earlier
                // Connect threw, _sqlInstance is still set, so later calls return here without
                // retrying.
                return;
            }

            lock (_connectLocker)
            {
                // Second check inside the lock, so that two threads racing past the first check
                // create only one ThreadLocal.
                if (_sqlInstance != null)
                {
                    return;
                }

                // The factory runs once per thread on the first Value access. The true argument
                // turns on value tracking, which lets Dispose enumerate every thread's Server
                // through Values.
                _sqlInstance = new ThreadLocal<Server>(
                        () =>
                        {
                            // Passed to the connection factory. It is set only when explicit
                            // Windows credentials are impersonated.
                            bool forceImpersonation = false;

                            if (_connectionInfo.UseWindowsAuthentication)
                            {
                                string userName, domain;
                                // Splits the configured login into user name and domain for the
                                // Impersonator.
                                NetworkHelper.ParseLoginStatic(_connectionInfo.UserName, out userName, out domain);

                                if (!_useCurrentIdentityForWindowsAuthentication)
                                {
                                    // The impersonator is created before the connection so the
                                    // connection factory runs under it. It is stored so that
                                    // Dispose releases it.
                                    var impersonator = new Impersonator(domain, userName, _connectionInfo.Password, LogonType.NewCredentials);
                                    _impersonators.Add(impersonator);
                                    forceImpersonation = true;

                                    _logger.Trace("WMI object to access SQL server '{0}' will be forcedly recreated due to specific impersonator for it", _connectionInfo.InstanceName);
                                }
                                else
                                {
                                    // Without explicit credentials, the process identity is used
                                    // as it is. Its name is logged, and the null-conditional keeps
                                    // logging from failing when GetCurrent yields null.
                                    var currentWindowsIdentity = WindowsIdentity.GetCurrent();
                                    _logger.Warn("We will use current identity {0} to connect to SQL", currentWindowsIdentity?.Name);
                                }
                            }

                            // The first thread to run the factory creates the base connection with
                            // the configured timeouts, pooling flag and impersonation flag. Its
                            // Server is connected by the Connect call below.
                            if (_serverConnection == null)
                            {
                                _serverConnection = _serverConnectionFactory.Create(_connectionInfo, _connectionTimeout, _executionTimeout, _sqlDatabaseLockTimeout, _nonPooledConnection, forceImpersonation);
                                return new Server(_serverConnection);
                            }
                            else
                            {
                                // Later threads connect a copy of the base connection, so no two
                                // threads share one ServerConnection.
                                var serverConnectionCopy = _serverConnection.Copy();
                                serverConnectionCopy.Connect();
                                return new Server(serverConnectionCopy);
                            }
                        }, true);

                try
                {
                    // Reading Value here runs the factory for the calling thread, and connecting
                    // at once makes connection failures surface inside Connect instead of at the
                    // first query.
                    _sqlInstance.Value.ConnectionContext.Connect();
                }
                catch (ConnectionException ce)
                {
                    // SMO wraps the underlying SqlException as the inner exception. If the inner
                    // exception is something else, the cast gives null and the generic
                    // "unavailable" message is used.
                    var message = FormatSqlConnectionException(ce.InnerException as SqlException, _connectionInfo);
                    HandleConnectionException(ce, message);
                }
                catch (CannotConnectSqlSpecifiedProtocolException cce)
                {
                    var message = FormatSqlConnectionException(cce.InnerException as SqlException, _connectionInfo);
                    HandleConnectionException(cce, message);
                }
                catch (Win32Exception exc)
                {
                    // HandleConnectionException always throws, so for this code the
                    // InvalidOperationException replaces the original. For any other code, the
                    // original exception is rethrown as it is.
                    if (exc.NativeErrorCode == WrongCreadentialsWindowsAuthError)
                    {
                        var message = SafeFormatter.Format(SqlLocalization.Culture, SqlLocalization.WrongSqlServerCredentials,
                            _connectionInfo.InstanceName, _connectionInfo.UserName, SqlLocalization.WindowsAuthentication);

                        HandleConnectionException(exc, message);
                    }
                    throw;
                }
                catch (AggregateException ag)
                {
                    foreach (var sqlException in ag.InnerExceptions)
                    {
                        // For each inner exception, the first element that Flatten yields is tried
                        // as an SqlException. The first match throws through
                        // HandleConnectionException; if none matches, the AggregateException is
                        // rethrown.
                        var exception = sqlException.Flatten().First()as SqlException;
                        if (exception != null)
                        {
                            var message = FormatSqlConnectionException(exception, _connectionInfo);
                            HandleConnectionException(exception, message);
                        }
                    }
                    throw;
                }
                catch (Exception exc)
                {
                    // Any other failure gets the generic "unavailable" message with the instance,
                    // the user and the authentication type, for example "Windows" when
                    // UseWindowsAuthentication is set.
                    var message = SafeFormatter.Format(SqlLocalization.Culture, SqlLocalization.SqlServerUnavailable,
                            _connectionInfo.InstanceName, _connectionInfo.UserName,
                            _connectionInfo.UseWindowsAuthentication ? SqlLocalization.WindowsAuthentication :
                                   SqlLocalization.SqlAuthentication);

                    HandleConnectionException(exc, message);
                }
            }
        }

        /// <summary>
        /// Fill Sql instance info into given InstanceMetadata.
        /// </summary>
        /// <param name="instanceMetadata">Metadata instance to fill info into.</param>
        /// <param name="useSqlQuery">if set to <c>true</c> to get databases info use SQL query.</param>
        public void FillSqlInstanceMetadata(Instance instanceMetadata, bool useSqlQuery)
        {
            Connect();

            instanceMetadata.VersionNumber = _sqlMetadataRetriever.GetVersionNumber(_sqlInstance.Value);
            // Version.Parse throws on a malformed version string. The parsed Version is then
            // mapped to the SqlServerVersion enum, which later decides whether file-stream and
            // availability group data are read.
            instanceMetadata.Version = SqlInstancesInteractor.GetVersion(Version.Parse(instanceMetadata.VersionNumber));
            // The install path is filled only when the caller left it empty, and then the install
            // volume is derived from the stored path.
            if (String.IsNullOrEmpty(instanceMetadata.InstallPath))
            {
                // The helper hands back the stored path and the display path through the two
                // callbacks. The volume is then resolved from the path it stored.
                _metadataPathHelper.SetDisplayPathByPathName(_sqlMetadataRetriever.GetInstallPath(_sqlInstance.Value), x => instanceMetadata.InstallPath = x, y => instanceMetadata.DisplayInstallPath = y);
                instanceMetadata.InstallVolume = _metadataPathHelper.GetVolumeNameByFileName(instanceMetadata.InstallPath, InstallPathType, PathType);
            }

            instanceMetadata.IsExpress = _sqlMetadataRetriever.GetIsExpress(_sqlInstance.Value);
            instanceMetadata.IsCluster = _sqlMetadataRetriever.GetIsCluster(_sqlInstance.Value);

            var sw = new Stopwatch();
            sw.Start();
            {
                // True selects the single batched query, whose failures FillDatabasesInfo logs and
                // swallows. False selects the per-database SMO path, where an exception thrown for
                // one database escapes this method.
                if (useSqlQuery)
                {
                    FillDatabasesInfo(instanceMetadata);
                }
                else
                {
                    // PLINQ runs GetDatabaseMetadata on up to twice the processor count. Each
                    // worker thread gets its own Server through _sqlInstance. Without AsOrdered,
                    // the result order may differ from the server's database order.
                    var databases = _sqlMetadataRetriever.GetDatabases(_sqlInstance.Value)
                        .AsParallel(new ParallelLinqOptions {MaxDegreeOfParallelism = Environment.ProcessorCount*2})
                        .Select(db => GetDatabaseMetadata(instanceMetadata, db)).Where(databaseMetadata => databaseMetadata != null);

                    // Enumerating on the calling thread means Databases.Add is never called from
                    // several threads at once.
                    foreach (var databaseMetadata in databases)
                    {
                        instanceMetadata.Databases.Add(databaseMetadata);
                    }
                }
            }
            sw.Stop();

            _logger.Trace("{0}: Get database's metadata took: {1} seconds. Use sql query = '{2}'",
                   instanceMetadata.Name, sw.Elapsed, useSqlQuery);
        }

        /// <summary>
        /// Determines whether user is connected to SQL using sysadmin credentials.
        /// </summary>
        /// <returns>True if user is connected under logic sysadmin, false otherwise.</returns>
        public bool IsConnectedUnderSysadminPermissions()
        {
            Connect();

            // Asks the server whether the current login belongs to the fixed sysadmin role.
            return _sqlInstance.Value.ConnectionContext.IsInFixedServerRole(FixedServerRoles.SysAdmin);
        }

        /// <summary>
        /// Attaches the database found in the given databaseFiles.
        /// </summary>
        /// <param name="databaseName">Name of the database</param>
        /// <param name="databaseFiles">path to the database files</param>
        public void Attach(string databaseName, StringCollection databaseFiles)
        {
            Connect();

            // Attaches using the given files with AttachOptions.None.
            _sqlInstance.Value.AttachDatabase(databaseName, databaseFiles, AttachOptions.None);
        }

        /// <summary>
        /// Detaches given database.
        /// </summary>
        /// <param name="databaseName">Name of the database to detach.</param>
        public void Detach(string databaseName)
        {
            // A database that does not exist is skipped silently.
            WithDatabaseDo(databaseName, database =>
                                         {
                                             // The single-user setting is only set on the SMO
                                             // object here; the Alter two steps later applies it.
                                             // Each of these three steps is wrapped so that a
                                             // FailedOperationException is logged and the next
                                             // step still runs.
                                             DetachAction(database, db => { db.DatabaseOptions.UserAccess = DatabaseUserAccess.Single; });
                                             DetachAction(database, db => _sqlInstance.Value.KillAllProcesses(databaseName));
                                             // Applies the pending single-user access and rolls
                                             // back open transactions at once, so the detach that
                                             // follows is not blocked.
                                             DetachAction(database, db => db.Alter(TerminationClause.RollbackTransactionsImmediately));
                                             // Not wrapped, so a failed detach propagates to the
                                             // caller. The SMO arguments skip updating statistics
                                             // and remove the full-text index file.
                                             _sqlInstance.Value.DetachDatabase(databaseName, false, true);
                                         });
        }

        /// <summary>
        /// Kills all processes of the database.
        /// </summary>
        /// <param name="databaseName">Name of the database for which to kill processes.</param>
        public void KillAllProcesses(string databaseName)
        {
            // Does nothing when the database is not found.
            WithDatabaseDo(databaseName, database => _sqlInstance.Value.KillAllProcesses(databaseName));
        }

        /// <summary>
        /// Determines where database is using for replication or not.
        /// </summary>
        /// <param name="databaseName">Name of the database to check.</param>
        /// <returns>True if database is using for replication, false otherwise.</returns>
        public bool IsDatabaseUsedForReplication(string databaseName)
        {
            // Stays false when the database does not exist, because WithDatabaseDo then skips the
            // callback.
            var result = false;

            WithDatabaseDo(databaseName, database =>
                                         {
                                             // ReplicationOptions is a flags value, so any nonzero
                                             // combination counts as used for replication.
                                             result = database.ReplicationOptions != 0;
                                         });

            return result;
        }
        /// <summary>
        /// Determines where database is in RECOVERY_PENDING state
        /// </summary>
        /// <param name="databaseName">Name of the database to check.</param>
        /// <returns>True if database is in RECOVERY_PENDING state, false otherwise.</returns>
        public bool IsDatabaseRecoveryPending(string databaseName)
        {
            var result = false;

            WithDatabaseDo(databaseName, database =>
                {
                    // Exact equality, so the result is true only when Status is RecoveryPending
                    // and no other flag is set.
                    result = database.Status == DatabaseStatus.RecoveryPending;
                });

            return result;
        }

        /// <summary>
        /// Determines whether the database with given name is system object.
        /// </summary>
        /// <param name="databaseName">Database's name to check.</param>
        /// <returns>True if database is system, otherwise returns false.</returns>
        public bool IsSystemDatabase(string databaseName)
        {
            var result = false;

            WithDatabaseDo(databaseName, database =>
                                         {
                                             // False for a database that is not found, as well as
                                             // for a user database.
                                             result = database.IsSystemObject;
                                         });

            return result;
        }

        /// <summary>
        /// Removes replication from the databse with given name.
        /// </summary>
        /// <param name="databaseName">Database's name to remove replication from.</param>
        public void RemoveReplication(string databaseName)
        {
            WithDatabaseDo(databaseName, database =>
                                         {
                                             // The database's triggers are dropped before the
                                             // replication removal runs.
                                             RemoveTriggers(database);

                                             // The name goes into a string literal with its single
                                             // quotes doubled; for example, O'Neil becomes
                                             // 'O''Neil'.
                                             database.ExecuteNonQuery(String.Format(CultureInfo.InvariantCulture,
                                                                                    "EXEC sp_removedbreplication '{0}'", databaseName.Replace("'", "''")));
                                         });
        }

        /// <summary>
        /// Takes the database offline. Database object will be damaged and we need drop it by calling <see cref="DropDatabase"/>
        /// </summary>
        /// <param name="databaseName">The name of the database to be switched offline.</param>
        public void TakeDatabaseOffline(string databaseName)
        {
            // After this the SMO object cannot be used further, and DropDatabase is the next
            // expected call.
            WithDatabaseDo(databaseName, database => database.SetOffline());
        }

        /// <summary>
        /// Drops database
        /// </summary>
        /// <param name="databaseName">the name of the database to drop</param>
        public void DropDatabase(string databaseName)
        {
            // Drops the database; a missing database is skipped.
            WithDatabaseDo(databaseName, database => database.Drop());
        }

        #region Disposable realization

        /// <summary>
        /// Releases all unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The _disposed flag makes repeated calls no-ops. Only the disposing path releases
        /// anything.
        /// </summary>
        private void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    // Values holds the Server of every thread that created one.
                    if (_sqlInstance != null)
                    {
                        // Values holds the Server of every thread that read the ThreadLocal,
                        // because tracking was turned on when it was created.
                        foreach (var server in _sqlInstance.Values)
                        {
                            if (server != null && server.ConnectionContext != null)
                            {
                                server.ConnectionContext.Disconnect();
                            }
                        }
                        // Nulling the field after disposing it means a later Connect would create
                        // a fresh ThreadLocal.
                        _sqlInstance.Dispose();
                        _sqlInstance = null;
                    }

                    if (_impersonators.Any())
                    {
                        // Each impersonator is disposed before the list itself is disposed.
                        _impersonators.ForEach(x => x.Dispose());
                    }

                    _impersonators.Dispose();
                }

                _disposed = true;
            }
        }

        #endregion

        #endregion

        [SuppressMessage("Microsoft.Security", "CA2100:Review SQL queries for security vulnerabilities",
             Justification =
                 @"It couldn't come from user")]
        private void ExecuteQuery(string query, Action<SqlDataReader> queryParser, IEnumerable<SqlParameter> queryParameters = null)
        {
            // Uses the SqlConnection behind this thread's Server, so callers must already have
            // called Connect. The connection belongs to the SMO context and is not disposed here.
            var connection = _sqlInstance.Value.ConnectionContext.SqlConnectionObject;
            {
                try
                {
                    // Opens the connection only when needed, and leaves it open for later queries.
                    if (connection.State != ConnectionState.Open)
                    {
                        connection.Open();
                    }

                    using (var command = new SqlCommand(query, connection))
                    {
                        // The execution timeout is converted to whole seconds, for example 90
                        // seconds to 90. Convert.ToInt32 rounds fractional values and throws on
                        // values too large for an int.
                        command.CommandTimeout = Convert.ToInt32(_executionTimeout.TotalSeconds);

                        if (queryParameters != null)
                        {
                            // Each caller builds fresh SqlParameter objects, because a parameter
                            // cannot be in two commands' collections at once.
                            queryParameters.ForEach(p => command.Parameters.Add(p));
                        }

                        // The reader is disposed as soon as the parser returns, so the parser must
                        // read every result set it needs before returning.
                        using (SqlDataReader reader = command.ExecuteReader())
                        {
                            queryParser(reader);
                        }
                    }
                }
                catch (Exception exc)
                {
                    // Any failure, including one thrown by the parser, is logged as a warning,
                    // records the instance name and is rethrown as ConnectionException with a
                    // localized message.
                    var message = SafeFormatter.Format(MetadataLocalization.Culture,
                                                              MetadataLocalization.FailedToExecuteQueryAgainstMssqlWithUserNameAndAuthenticationType,
                                                              _connectionInfo.InstanceName,
                                                              _connectionInfo.UserName,
                                                              _connectionInfo.UseWindowsAuthentication ? MetadataLocalization.WindowsAuthentication : MetadataLocalization.SqlAuthentication);
                    _logger.WarnException(exc, message);
                    _instancesWhoseAuthenticationErrorLogged.Add(_connectionInfo.InstanceName);

                    throw new ConnectionException(message, exc);
                }
            }
        }

        /// <summary>
        /// Always throws, so callers never continue after it. Only the first failure for an
        /// instance name is logged as a warning; later ones are logged as traces.
        /// </summary>
        private void HandleConnectionException(Exception ex, string message)
        {
            // log as warning once per server and the rest of the times as traces
            if (!_instancesWhoseAuthenticationErrorLogged.Contains(_connectionInfo.InstanceName))
            {
                _logger.WarnException(ex, message);
                _instancesWhoseAuthenticationErrorLogged.Add(_connectionInfo.InstanceName);
            }
            else
            {
                _logger.TraceException(ex, message);
            }

            throw new InvalidOperationException(message, ex);
        }

        /// <summary>
        /// Calls Connect, then looks up the database by name on this thread's Server. A missing
        /// database skips the action, so callers return their default values.
        /// </summary>
        private void WithDatabaseDo(string databaseName, Action<Microsoft.SqlServer.Management.Smo.Database> action)
        {
            Connect();

            var database = _sqlInstance.Value.Databases[databaseName];

            if (database != null)
            {
                action(database);
            }
        }

        /// <summary>
        /// Only FailedOperationException is caught and logged. Any other exception escapes and
        /// stops the detach sequence.
        /// </summary>
        private static void DetachAction(Microsoft.SqlServer.Management.Smo.Database database, Action<Microsoft.SqlServer.Management.Smo.Database> action)
        {
            try
            {
                action(database);
            }
            catch (FailedOperationException e)
            {
                _logger.ErrorException(e, "Failed perform detach action for database '{0}'.", database.Name);
            }
        }

        /// <summary>
        /// Runs on PLINQ worker threads. The name comes from an SMO object that belongs to the
        /// enumerating thread, so it is read under _lock. The database is then fetched again by
        /// name from this thread's own Server.
        /// </summary>
        private Database GetDatabaseMetadata(Instance instanceMetadata, Microsoft.SqlServer.Management.Smo.Database sqlDatabase)
        {
            string databaseName;

            lock (_lock)
            {
                databaseName = _sqlMetadataRetriever.GetDatabaseName(sqlDatabase);
            }

            var sqlDatabaseInternal = _sqlInstance.Value.Databases[databaseName];

            var databaseMetadata = new Database
                                   {
                                       Id = _sqlMetadataRetriever.GetDatabaseId(sqlDatabaseInternal),
                                       Name = databaseName,
                                       IsOnline = _sqlMetadataRetriever.GetIsDatabaseOnline(sqlDatabaseInternal),
                                       IsDeleted = _sqlMetadataRetriever.GetIsDatabaseDeleted(sqlDatabaseInternal),
                                       IsAccessible = _sqlMetadataRetriever.GetIsDatabaseAccessible(sqlDatabaseInternal),
                                       IsSystemDatabase = _sqlMetadataRetriever.GetIsDatabaseSystemObject(sqlDatabaseInternal),
                                   };

            var serverVersion = instanceMetadata.Version;
            // The single database is wrapped in a collection so FillAvailabilityGroupInfo can be
            // reused, which means one availability query per database on this path.
            var databases = new DatabaseCollection();
            databases.Add(databaseMetadata);
            FillAvailabilityGroupInfo(serverVersion, databases);

            // Offline or deleted databases keep only their basic flags. Accessible ones get full
            // metadata, and inaccessible ones get one synthetic file group built from
            // sysdatabases.
            if (databaseMetadata.IsOnline && !databaseMetadata.IsDeleted)
            {
                if (databaseMetadata.IsAccessible)
                {
                    PopulateDatabaseMetadata(instanceMetadata, sqlDatabaseInternal, databaseMetadata);
                }
                else
                {
                    PopulateInaccessibleDatabaseMetadataWithFileGroups(databaseMetadata);
                }
            }

            return databaseMetadata;
        }

        private void PopulateDatabaseMetadata(Instance instanceMetadata, Microsoft.SqlServer.Management.Smo.Database sqlDatabaseInternal, Database databaseMetadata)
        {
            // A null result means no log files are added. Each path is normalized through the
            // callbacks, and its volume is resolved from the updated path.
            var databaseFileNames = _sqlMetadataRetriever.GetSqlDatabaseLogFileNames(sqlDatabaseInternal);
            if (databaseFileNames != null)
            {
                foreach (var fileName in databaseFileNames)
                {
                    _metadataPathHelper.SetDisplayPathByPathName(fileName.Path, x => fileName.Path = x, y => fileName.DisplayPath = y);
                    fileName.PathVolume = this._metadataPathHelper.GetVolumeNameByFileName(fileName.Path, DatabaseLogFile, PathType);

                    databaseMetadata.LogFiles.Add(fileName);
                }
            }

            // File groups whose reads failed before any data was filled in come back null from
            // GetFileGroupMetadata and are dropped here.
            databaseMetadata.FileGroups.AddRange(_sqlMetadataRetriever
                .GetDatabaseFileGroups(sqlDatabaseInternal)
                .Select(fg => GetFileGroupMetadata(instanceMetadata, fg))
                .Where(fileGroupMetadata => fileGroupMetadata != null));

            // Full-text catalogs come from the static SqlMetadataRetriever method, not from the
            // injected retriever.
            foreach (var fullTextCatalog in SqlMetadataRetriever.GetFullTextCatalogs(sqlDatabaseInternal))
            {
                var catalog = new Replay.Common.Contracts.Metadata.Sql.Base.FullTextCatalog();
                _metadataPathHelper.SetDisplayPathByPathName(fullTextCatalog.RootPath, x => catalog.Location = x, y => catalog.DisplayLocation = y);
                catalog.LocationVolume = _metadataPathHelper.GetVolumeNameByFileName(catalog.Location, FullTextCatalogRoot, PathType);

                databaseMetadata.FullTextCatalogs.Add(catalog);
            }

            FillDatabaseRoles(sqlDatabaseInternal, databaseMetadata);
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Poor design of the ExecuteQuery forces me to do it.")]
        private void FillAvailabilityGroupInfo(SqlServerVersion serverVersion, DatabaseCollection databases)
        {
            // Availability group data is not read below SQL Server 2012, and an empty collection
            // issues no query.
            if (serverVersion < SqlServerVersion.Sql2012)
            {
                _logger.Trace("Skipped getting availability group info because of old server ({0}).", serverVersion);
                return;
            }

            if (!databases.Any())
            {
                return;
            }

            try
            {
                // Packs the ids into one XML parameter. For example, ids 5 and 7 give <xml><i
                // id="5" /><i id="7" /></xml>.
                var param = new SqlParameter("databaseIDs",
                    "<xml><i id=\"" + String.Join("\" /><i id=\"", databases.Select(d => d.Id.ToString(CultureInfo.InvariantCulture)))
                    + "\" /></xml>");

                param.SqlDbType = System.Data.SqlDbType.Xml;

                ExecuteQuery(SqlQueries.SqlSelectReplicaRoles, reader =>
                {
                    while (reader.Read())
                    {
                        // First throws when a row's DBId is not in the collection. ExecuteQuery
                        // then wraps the exception, the catch below logs it, and any remaining
                        // rows are skipped.
                        var database = databases.First(x => x.Id == reader.GetInt32("DBId"));

                        database.AvailabilityGroupName = reader.GetString("Name");
                        // The Role column is cast straight to the enum, with no range check.
                        database.AvailabilityReplicaRole = (AvailabilityReplicaRole)reader.GetInt32("Role");
                        database.IsAvailabilitySynchronizationError = reader.GetInt32("Synchronization_Health") != HealthySynchronizationHealth;
                    }
                }, new[] { param });
            }
            catch (Exception ex)
            {
                // Failures never propagate, so the databases keep their default availability
                // values. ExecuteQuery has already logged a warning before this trace.
                _logger.TraceException(ex, "Failed to get availability group info.");
            }
        }

        private void PopulateInaccessibleDatabaseMetadataWithFileGroups(Database databaseMetadata)
        {
            // Adds the single synthetic file group to the database.
            foreach (var fileGroup in GetInaccessibleDatabaseFileGroups(databaseMetadata.Name))
            {
                databaseMetadata.FileGroups.Add(fileGroup);
            }
        }

        private IEnumerable<FileGroup> GetInaccessibleDatabaseFileGroups(string databaseName)
        {

            // Always returns exactly one default file group named PRIMARY. It holds one data file
            // per sysdatabases row whose name matches, and it is empty when no row matches.
            var fileGroups = new Collection<FileGroup>();

            var fileGroup = new FileGroup { IsDefault = true, Name = ImaginaryFileGroupName };
            var dataFiles = new Collection<DataFile>();

            var param = new SqlParameter("databaseName", databaseName);

            // RANK over dbid marks the first-ranked row 'True', which Boolean.Parse below turns
            // into IsPrimary. A query failure is not caught here and propagates out of
            // GetDatabaseMetadata.
            ExecuteQuery(@"
                SELECT
                    CASE WHEN RANK() OVER (ORDER BY [dbid]) = 1 THEN 'True' ELSE 'False' END AS IsPrimary,
                    [Name],
                    FileName AS FilePath
                FROM master.sys.sysdatabases
                WHERE Name = @databaseName", reader =>
                 {
                     while (reader.Read())
                     {
                         var logFile = new DataFile
                         {
                             IsPrimary = Boolean.Parse(reader.GetString("IsPrimary")),
                         };

                         // The display path and the stored path are set through callbacks, and the
                         // volume is resolved from the stored path.
                         _metadataPathHelper.SetDisplayPathByPathName(reader.GetString("FilePath"), x => logFile.Path = x, y => logFile.DisplayPath = y);
                         logFile.PathVolume = _metadataPathHelper.GetVolumeNameByFileName(logFile.Path, LogFile, PathType);

                         dataFiles.Add(logFile);

                         _logger.Debug("TEST: READ INACCESSIBLE FILE GROUP " + logFile.DisplayPath + ", is primary = " + logFile.IsPrimary + ", path volume = " + logFile.PathVolume);
                     }
                 }, new[] { param });

            fileGroup.DataFiles.AddRange(dataFiles);
            fileGroups.Add(fileGroup);

            return fileGroups;
        }

        /// <summary>
        /// Only SqlException is caught. If it is thrown while the initializer runs, the result is
        /// null. If it is thrown later, the group comes back with the data files read so far.
        /// </summary>
        private FileGroup GetFileGroupMetadata(Instance instanceMetadata, Microsoft.SqlServer.Management.Smo.FileGroup sqlFileGroup)
        {
            FileGroup fileGroupMetadata = null;

            try
            {
                fileGroupMetadata = new FileGroup
                                    {
                                        Id = _sqlMetadataRetriever.GetFileGroupId(sqlFileGroup),
                                        Name = _sqlMetadataRetriever.GetFileGroupName(sqlFileGroup),
                                        IsDefault = _sqlMetadataRetriever.GetFileGroupIsDefault(sqlFileGroup),
                                    };

                // IsFileStream is read only on versions newer than 2005, and otherwise keeps its
                // default.
                if (instanceMetadata.Version > SqlServerVersion.Sql2005)
                {
                    fileGroupMetadata.IsFileStream = _sqlMetadataRetriever.GetFileGroupIsFileStream(sqlFileGroup);
                }

                var sqlDataFiles = _sqlMetadataRetriever.GetSqlDataFiles(sqlFileGroup);
                if (sqlDataFiles != null)
                {
                    foreach (var file in sqlDataFiles)
                    {
                        // Each data file object is updated in place with its normalized path,
                        // display path and volume before being added to the group.
                        _metadataPathHelper.SetDisplayPathByPathName(file.Path, x => file.Path = x, y => file.DisplayPath = y);
                        file.PathVolume = _metadataPathHelper.GetVolumeNameByFileName(file.Path, FileGroupDataFile, PathType);

                        fileGroupMetadata.DataFiles.Add(file);
                    }
                }
            }
            catch (SqlException exc)
            {
                var message = SafeFormatter.Format(MetadataLocalization.Culture,
                                                          MetadataLocalization.FailedToGetFileGroupMetadata,
                                                          instanceMetadata.Name);
                // The failure is logged at debug level with the instance name.
                _logger.DebugException(exc, message);
            }

            return fileGroupMetadata;
        }

        private void FillDatabaseRoles(Microsoft.SqlServer.Management.Smo.Database sqlDatabase, Database databaseMetadata)
        {
            // Only each role's name is copied into the metadata model.
            foreach (var role in _sqlMetadataRetriever.GetDatabaseRoles(sqlDatabase))
            {
                databaseMetadata.Roles.Add(new Role
                {
                    Name = role.Name
                });
            }
        }

        /// <summary>
        /// The checks run in order. A null input gives the generic message. On the local machine
        /// with no running instance, the result is "service not running". Missing SMO or Types
        /// assemblies come next. Last, the error number is mapped. ServerName is compared with the
        /// machine name by exact, case-sensitive equality.
        /// </summary>
        private static string FormatSqlConnectionException(SqlException se, ConnectionInfo ci)
        {
            if (se == null || ci == null)
            {
                return SqlLocalization.SqlServerUnavailable;
            }

            if (ci.ServerName == Environment.MachineName && !SqlInstancesInteractor.IsAnySqlServerInstanceRunning())
            {
                return SqlLocalization.SqlServerServiceNotRuning;
            }

            try
            {
                if (!AssemblyManagerNativeMethods.IsAssemblyInstalled("Microsoft.SqlServer.Smo"))
                {
                    return SqlLocalization.SmoNotInstalled;
                }

                if (!AssemblyManagerNativeMethods.IsAssemblyInstalled("Microsoft.SqlServer.Types"))
                {
                    return SqlLocalization.SqlTypesNotInstalled;
                }
            }
            catch (Win32Exception)
            {
                // If the assembly check itself fails, it is logged at debug level and the mapping
                // by error number still runs.
                _logger.Debug("Unable to verify whether SQL Server assemblies are installed");
            }

            var authenticationType = ci.UseWindowsAuthentication ? SqlLocalization.WindowsAuthentication : SqlLocalization.SqlAuthentication;
            switch (se.Number)
            {
                case WrongCredentialsError:
                    return SafeFormatter.Format(SqlLocalization.Culture, SqlLocalization.WrongSqlServerCredentials, ci.InstanceName, ci.UserName, authenticationType);
                case UnavailableError:
                    return SqlLocalization.SqlServerUnavailable;
                case UnavailableError2:
                    return SqlLocalization.SqlServerUnavailable;
                case UnavailableWithTcpError:
                    return SqlLocalization.SqlServerUnavailableWithTcpError;
                case UnavailableWithTcpError2:
                    return SqlLocalization.SqlServerUnavailableWithTcpError;
                case WrongConfigurationError:
                    return SqlLocalization.WrongSqlServerConfiguration;
                default:
                    // Unlisted error numbers pass the server's own message through to the user.
                    return se.Message;
            }
        }

        private static void RemoveTriggers(Microsoft.SqlServer.Management.Smo.Database database)
        {
            var triggers = database.Triggers;

            if (triggers != null)
            {
                // Iterates from the last index down, so that if dropping a trigger removes it from
                // the collection, the remaining indexes stay valid.
                for (var i = triggers.Count - 1; i >= 0; i--)
                {
                    triggers[i].Drop();
                }
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Poor design of the ExecuteQuery forces me to do it.")]
        private void FillDatabasesInfo(Instance instanceMetadata)
        {
            try
            {

                // The batched query returns five result sets in a fixed order: databases, roles,
                // full-text catalogs, file groups and files. Each NextResult call below advances
                // to the next set, so changing the query's set order would break this parser.
                ExecuteQuery(SqlQueries.SqlSelectMetadata, reader =>
                {
                    while (reader.Read())
                    {
                        var database = new Database()
                        {
                            Id = reader.GetInt32("DBId"),
                            Name = reader.GetString("DBName"),
                            IsAccessible = reader.GetBoolean("IsAccessible") ?? false,
                            IsSystemDatabase = reader.GetBoolean("IsSystemObject") ?? false,
                            IsOnline = !((DatabaseStatus) reader.GetInt32("Status")).HasFlag(DatabaseStatus.Offline)
                        };

                        instanceMetadata.Databases.Add(database);
                    }

                    reader.NextResult();

                    while (reader.Read())
                    {
                        var role = new Role()
                        {
                            Name = reader.GetString("PrincipalName")
                        };

                        // GetDatabase throws if the role's DBId has no database row. The outer
                        // catch then logs the error and keeps whatever was added so far.
                        GetDatabase(instanceMetadata, reader.GetInt32("DBId")).Roles.Add(role);
                    }

                    reader.NextResult();

                    while (reader.Read())
                    {
                        var fullTextCatalog = new Replay.Common.Contracts.Metadata.Sql.Base.FullTextCatalog();
                        _metadataPathHelper.SetDisplayPathByPathName(reader.GetString("RootPath"), x => fullTextCatalog.Location = x, y => fullTextCatalog.DisplayLocation = y);
                        fullTextCatalog.LocationVolume = _metadataPathHelper.GetVolumeNameByFileName(fullTextCatalog.Location, FullTextCatalogLocation, PathType);

                        GetDatabase(instanceMetadata, reader.GetInt32("DBId")).FullTextCatalogs.Add(fullTextCatalog);
                    }

                    reader.NextResult();

                    while (reader.Read())
                    {
                        var fileGroup = new FileGroup()
                        {
                            Id = reader.GetInt32("Id"),
                            Name = reader.GetString("Name"),
                            IsDefault = reader.GetBoolean("IsDefault") ?? false,
                            IsFileStream = reader.GetBoolean("IsFileStream") ?? false
                        };

                        GetDatabase(instanceMetadata, reader.GetInt32("DBId")).FileGroups.Add(fileGroup);
                    }

                    reader.NextResult();

                    while (reader.Read())
                    {
                        // Size is multiplied by 1024 before the cast; for example, 8 becomes 8192.
                        var databaseFileSize = (ulong)(reader.GetInt64("Size") * 1024);
                        var isPrimary = reader.GetBoolean("IsPrimaryFile") ?? false;
                        var type = reader.GetInt32("Type");
                        var fileGroupId = reader.GetInt32("DataSpaceId");
                        var filename = reader.GetString("FileName");
                        var database = GetDatabase(instanceMetadata, reader.GetInt32("DBId"));

                        // Rows with Type 1 become log files, and every other type becomes a data
                        // file in the file group whose Id equals DataSpaceId.
                        if (type == 1)
                        {
                            var logFile = new Replay.Common.Contracts.Metadata.Sql.Base.LogFile()
                            {
                                Size = databaseFileSize,
                            };

                            _metadataPathHelper.SetDisplayPathByPathName(filename, x => logFile.Path = x, y => logFile.DisplayPath = y);
                            logFile.PathVolume = _metadataPathHelper.GetVolumeNameByFileName(logFile.Path, LogFile, PathType);

                            database.LogFiles.Add(logFile);
                        }
                        else
                        {
                            // When no file group read earlier matches, a synthetic default group
                            // named PRIMARY is added to the database, and the file goes into it.
                            var fileGroup = database.FileGroups.FirstOrDefault(f => f.Id == fileGroupId);
                            if (fileGroup == null)
                            {
                                fileGroup = new FileGroup { IsDefault = true, Name = ImaginaryFileGroupName };
                                database.FileGroups.Add(fileGroup);
                            }

                            var dataFile = new Replay.Common.Contracts.Metadata.Sql.Base.DataFile { IsPrimary = isPrimary, Size = databaseFileSize };

                            _metadataPathHelper.SetDisplayPathByPathName(filename, x => dataFile.Path = x, y => dataFile.DisplayPath = y);
                            dataFile.PathVolume = _metadataPathHelper.GetVolumeNameByFileName(dataFile.Path, DataFile, PathType);

                            fileGroup.DataFiles.Add(dataFile);
                        }
                    }
                }, null);

                // Runs only after the whole reader has been parsed, and fetches availability data
                // for all databases in one query. Any failure is caught below and logged as an
                // error, never rethrown.
                FillAvailabilityGroupInfo(instanceMetadata.Version, instanceMetadata.Databases);
            }
            catch (Exception exc)
            {
                _logger.ErrorException(exc, "Failed to get databases info.");
            }
        }

        /// <summary>
        /// First throws InvalidOperationException when no database has the id. FillDatabasesInfo
        /// relies on that exception to abort parsing.
        /// </summary>
        private static Database GetDatabase(Instance instanceMetadata, int databaseId)
        {
            return instanceMetadata.Databases.First(x => x.Id == databaseId);
        }
        #endregion
    }
}
