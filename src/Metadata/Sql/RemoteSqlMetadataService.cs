/*
 * Gathers SQL Server instance metadata from a remote host. IRemoteSqlInstancesInteractor supplies
 * the instance list. For each instance, GetConnectionInfo chooses credentials and the target
 * server, and the current SqlMetadataConfiguration is read. An ISqlInteractionHelper created from
 * both fills the Instance and is then disposed. The gathering methods catch exceptions and record
 * them as ServerError on the result or the instance, while TestSqlConnection throws instead. The
 * set of instance names whose fill error was already logged lasts for the service's lifetime and
 * is shared by every call, including calls run on pool threads by the async methods.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Security.Authentication;
using System.Threading.Tasks;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Sql;
using Replay.Common.Contracts.Sql;
using Replay.Common.Contracts.Win32Api;
using Replay.Localization.Base.Contracts;
using Replay.Logging;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Implementation.Configuration;
using Replay.ServiceHost.Implementation.Services;
using WCFClientBase;

namespace Replay.Common.Implementation.Metadata.Sql
{
    /// <summary>
    ///     Internal service for gathering of remote Mssql metadata
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly",
        Justification = "No sense to override the base class Dispose.")]
    public class RemoteSqlMetadataService : ConfigurableService<SqlMetadataConfiguration>, IRemoteSqlMetadataService
    {
        /// <summary>
        /// Configuration section name; it is passed to the base class and used by every
        /// ReadSingleSettingOrDefault call in this class.
        /// </summary>
        public const string ServiceConfigurationName = "RemoteSqlMetadataService";

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Category strings passed to GetVolumeNameByFileName when GetSqlSummaryMetadata resolves
        /// an instance's install volume.
        /// </summary>
        private const string InstallPathType = "install";
        private const string PathType = "SQL";

        private readonly IWin32 _win32;

        private readonly IRemoteSqlInstancesInteractor _sqlInstancesInteractor;
        private readonly ISqlInteractionHelperFactory _sqlInteractionHelperFactory;
        private readonly MetadataPathHelper _metadataPathHelper;

        /// <summary>
        /// Names of instances whose fill failure has already been logged at Debug; later failures
        /// for the same name go to Trace. Matching is exact, case-sensitive string equality, and
        /// the collection is never cleared.
        /// </summary>
        private readonly ICollection<string> _instancesWhoseErrorLogged =
            new Collection<string>();

        public RemoteSqlMetadataService(IConfigurationService configurationService,
            IRemoteSqlInstancesInteractor sqlInstancesInteractor,
            ISqlInteractionHelperFactory sqlInteractionHelperFactory,
            IWin32 win32) : base(configurationService, ServiceConfigurationName, true)
        {
            _win32 = win32;
            _sqlInstancesInteractor = sqlInstancesInteractor;
            _sqlInteractionHelperFactory = sqlInteractionHelperFactory;

            // The path helper shares this service's Win32 wrapper and class logger.
            _metadataPathHelper = new MetadataPathHelper(_win32, _logger);
        }

        public void TestSqlConnection(string host, string instanceName,
            MetadataCredentials metadataCredentials,
            SqlClusterMetadata sqlClusterMetadata)
        {
            // Lists the host's instances using the default login, then picks the requested one by
            // case-insensitive name; if none matches, InvalidOperationException is thrown.
            var instanceSummaryMetadata = _sqlInstancesInteractor.GetSupportedInstancesSummaryInfo(host,
                    metadataCredentials.DefaultCredentials.UserName, metadataCredentials.DefaultCredentials.PasswordDecrypted)
                .FirstOrDefault(x => string.Equals(x.Name, instanceName, StringComparison.OrdinalIgnoreCase));

            if (instanceSummaryMetadata == null)
            {
                var message = string.Format(CultureInfo.InvariantCulture,
                    "Unable to get summary metadata for Sql Server instance '{0}' on host '{1}'", instanceName, host);
                throw new InvalidOperationException(message);
            }

            // Only summary fields are copied here; GetConnectionInfo may also set IsCluster and
            // SqlVirtualServerName on this object when the instance maps to a cluster virtual
            // server.
            Instance instance = new Instance
            {
                Name = instanceSummaryMetadata.Name,
                Version = instanceSummaryMetadata.Version,
                IsRunning = instanceSummaryMetadata.IsRunning,
                InstallPath = instanceSummaryMetadata.InstallPath,
                InstallVolume = instanceSummaryMetadata.InstallVolume,
                DisplayInstallPath = instanceSummaryMetadata.DisplayInstallPath
            };

            var connectionInfo = GetConnectionInfo(host, instance, metadataCredentials, sqlClusterMetadata);

            // Read on each call, so the currently stored settings are used; a new default
            // SqlMetadataConfiguration stands in when nothing is stored.
            var configuration = ConfigurationService.ReadSingleSettingOrDefault(ServiceConfigurationName,
                () => new SqlMetadataConfiguration());

            using (var sqlInteractionHelper = _sqlInteractionHelperFactory.Create(connectionInfo,
                configuration.ConnectionTimeout, configuration.UseCurrentIdentityForWindowsAuthentication, configuration.ExecutionTimeout, configuration.SqlDatabaseLockTimeout,
                configuration.NonPooledConnection))
            {
                // Connecting is not enough: a login without sysadmin rights also fails the test,
                // with AuthenticationException. The using block disposes the helper as that
                // exception leaves the method.
                if (!sqlInteractionHelper.IsConnectedUnderSysadminPermissions())
                {
                    var message = string.Format(CultureInfo.InvariantCulture,
                        "Connection to sql server instance '{0}' failed!", instanceName);
                    throw new AuthenticationException(message);
                }
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "Metadata gathering should never throw an exception")]
        public SqlMetadata GetSqlMetadata(string host, MetadataCredentials metadataCredentials, SqlClusterMetadata sqlClusterMetadata)
        {
            _logger.Trace("Start gathering full sql metadata");
            // Created before the try, so on failure the instances gathered so far are still
            // returned together with MetadataError.
            var sqlMetadata = new SqlMetadata();
            try
            {
                var listofinstancesSummaryMetadata = _sqlInstancesInteractor.GetSupportedInstancesSummaryInfo(host, metadataCredentials.DefaultCredentials.UserName, metadataCredentials.DefaultCredentials.PasswordDecrypted);
                foreach (var instanceSummaryMetadata in listofinstancesSummaryMetadata)
                {
                    // Fill errors are caught per instance and stored on that instance. A failure
                    // while building connection info, such as missing default credentials, escapes
                    // to the catch below and stops the loop; instances already added remain.
                    var instance = GetFullSqlInstanceMetadata(host, metadataCredentials, instanceSummaryMetadata, sqlClusterMetadata);
                    sqlMetadata.Instances.Add(instance);
                }
            }
            catch (Exception e)
            {
                _logger.ErrorException(e, "Failed to gather full agent's SQL metadata");
                sqlMetadata.MetadataError = new ServerError(e);
            }
            _logger.Trace("Finished gathering full sql metadata");
            return sqlMetadata;
        }

        public Task<SqlMetadata> GetSqlMetadataAsync(string host, MetadataCredentials metadataCredentials, SqlClusterMetadata sqlClusterMetadata)
        {
            // Runs the synchronous gathering on a pool thread; GetSqlMetadata already turns its
            // own exceptions into MetadataError.
            var sqlMetadataTask = Task<SqlMetadata>.Factory.StartNew(() => GetSqlMetadata(host, metadataCredentials, sqlClusterMetadata));

            return sqlMetadataTask.IgnoreExceptions();
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "Metadata gathering should never throw an exception")]
        public SqlMetadata GetVirtualSqlMetadata(string host, IEnumerable<VirtualInstanceCredentials> instancesCredentials)
        {
            var sqlMetadata = new SqlMetadata();
            try
            {
                foreach (var instanceCredentials in instancesCredentials)
                {
                    // The per-instance overload catches its own errors, so one failing virtual
                    // instance does not stop the rest. The outer catch covers failures outside it,
                    // such as enumerating instancesCredentials.
                    var instance = GetFullSqlInstanceMetadata(instanceCredentials);
                    sqlMetadata.Instances.Add(instance);
                }
            }
            catch (Exception e)
            {
                _logger.ErrorException(e, "Failed to gather SQL metadata for virtual SQL Server instance");
                sqlMetadata.MetadataError = new ServerError(e);
            }

            return sqlMetadata;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "Metadata gathering should never throw an exception")]
        public SqlSummaryMetadata GetSqlSummaryMetadata(string host)
        {
            var sqlSummaryMetadata = new SqlSummaryMetadata();
            try
            {
                // The summary listing passes empty credentials, whereas the full gathering and
                // TestSqlConnection pass the default login.
                var instancesSummaryMetadata = _sqlInstancesInteractor.GetSupportedInstancesSummaryInfo(host, string.Empty, string.Empty);

                foreach (var instanceMetadata in instancesSummaryMetadata)
                {
                    // SetDisplayPathByPathName may rewrite InstallPath through the first setter,
                    // so the volume lookup below must run after it to see the final path.
                    _metadataPathHelper.SetDisplayPathByPathName(instanceMetadata.InstallPath, x => instanceMetadata.InstallPath = x, y => instanceMetadata.DisplayInstallPath = y);
                    instanceMetadata.InstallVolume = _metadataPathHelper.GetVolumeNameByFileName(instanceMetadata.InstallPath, InstallPathType, PathType);

                    sqlSummaryMetadata.Instances.Add(instanceMetadata);
                }
            }
            catch (Exception e)
            {
                // The failure is only logged at Debug and no error is attached; callers get
                // whatever instances were added before it, possibly none.
                _logger.DebugException(e, "Failed to get agent summary metadata");
            }

            return sqlSummaryMetadata;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate",
            Justification = "Shouldn't be a property")]
        public Task<SqlSummaryMetadata> GetSqlSummaryMetadataAsync(string host)
        {
            // Unlike GetSqlMetadataAsync, the returned task is not passed through
            // IgnoreExceptions.
            return Task.Factory.StartNew(() => GetSqlSummaryMetadata(host));
        }

        /// <summary>
        /// Nothing to apply: each method reads the configuration again when it needs it, so no copy
        /// is held here.
        /// </summary>
        protected override void ApplyConfiguration(SqlMetadataConfiguration oldConfiguration,
            SqlMetadataConfiguration newConfiguration)
        {
        }

        private Instance GetFullSqlInstanceMetadata(string host, MetadataCredentials metadataCredentials, 
            InstanceSummary instanceSummaryMetadata, SqlClusterMetadata sqlClusterMetadata)
        {
            _logger.Trace("Gathering metadata for MSSQL server instance '{0}'", instanceSummaryMetadata.Name);
            // A stopped instance on a host whose cluster metadata has no virtual instances is
            // returned with only these summary fields.
            var instance = new Instance
            {
                Name = instanceSummaryMetadata.Name,
                Version = instanceSummaryMetadata.Version,
                IsRunning = instanceSummaryMetadata.IsRunning,
                InstallPath = instanceSummaryMetadata.InstallPath,
                InstallVolume = instanceSummaryMetadata.InstallVolume,
                DisplayInstallPath = instanceSummaryMetadata.DisplayInstallPath
            };

            // && binds tighter than ||, so this reads: IsRunning, or cluster metadata present with
            // virtual instances. In the second case every listed instance on the host is connected
            // to, running or not.
            if (instanceSummaryMetadata.IsRunning || 
                sqlClusterMetadata != null && sqlClusterMetadata.HasVirtualInstances)
            {
                // One Stopwatch times each step in turn; Restart zeroes it between steps, and each
                // duration is logged at Debug.
                var timer = new System.Diagnostics.Stopwatch();
                timer.Start();
                // Exceptions from GetConnectionInfo are not caught here; they propagate to
                // GetSqlMetadata's handler.
                var connectionInfo = GetConnectionInfo(host, instance, metadataCredentials, sqlClusterMetadata);
                timer.Stop();
                _logger.Debug("{0}: Get credentials took: {1}", instance.Name, timer.Elapsed);
                _logger.Trace("Gathering metadata on authority of user '{0}' with authentication mode '{1}'", 
                    connectionInfo.UserName,
                    connectionInfo.UseWindowsAuthentication ? "Windows Authentication" : "SQL Authentication");
                timer.Restart();
                var configuration = ConfigurationService.ReadSingleSettingOrDefault(ServiceConfigurationName,
                    () => new SqlMetadataConfiguration());
                timer.Stop();
                _logger.Debug("{0}: Read single setting took: {1}", instance.Name, timer.Elapsed);
                timer.Restart();
                using (var sqlInteractionHelper = _sqlInteractionHelperFactory.Create(connectionInfo,
                        configuration.ConnectionTimeout, 
                        configuration.UseCurrentIdentityForWindowsAuthentication, 
                        configuration.ExecutionTimeout, 
                        configuration.SqlDatabaseLockTimeout,
                        configuration.NonPooledConnection))
                {
                    // Fill errors are caught inside GatherFullSqlInstanceMetadata, so the helper
                    // is still disposed normally and the instance returns carrying MetadataError.
                    GatherFullSqlInstanceMetadata(instance, sqlInteractionHelper, configuration.UseSqlQuery);
                }
                timer.Stop();
                _logger.Debug("{0}: Create Sql interaction helper and get full SQL instance metadata took: {1}", instance.Name, timer.Elapsed);
            }

            return instance;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "Don't care")]
        private Instance GetFullSqlInstanceMetadata(VirtualInstanceCredentials instanceCredentials)
        {
            _logger.Trace("Gathering metadata for MSSQL server instance '{0}'", instanceCredentials.InstanceName);
            // No summary is available for a virtual instance, so only the name and the virtual
            // server name are known before the fill.
            var instance = new Instance
            {
                Name = instanceCredentials.InstanceName,
                SqlVirtualServerName = instanceCredentials.VirtualServerName,
            };

            // This try covers configuration reading, connection-info building, and helper creation
            // and disposal; errors in the fill itself are already caught inside
            // GatherFullSqlInstanceMetadata. In every case the instance is returned rather than an
            // exception thrown.
            try
            {
                var configuration = ConfigurationService.ReadSingleSettingOrDefault(ServiceConfigurationName,
                    () => new SqlMetadataConfiguration());

                // Targets the virtual server name instead of the local machine name used by the
                // one-argument overload; the credentials' own authentication mode and login are
                // used unchanged.
                var connectionInfo = instanceCredentials.ToConnectionInfo(instanceCredentials.VirtualServerName);
                using (var sqlInteractionHelper = _sqlInteractionHelperFactory.Create(connectionInfo,
                    configuration.ConnectionTimeout, 
                    configuration.UseCurrentIdentityForWindowsAuthentication, 
                    configuration.ExecutionTimeout, 
                    configuration.SqlDatabaseLockTimeout,
                    configuration.NonPooledConnection))
                {
                    GatherFullSqlInstanceMetadata(instance, sqlInteractionHelper, configuration.UseSqlQuery);
                }
            }
            catch (Exception e)
            {
                _logger.ErrorException(e, "Failed to retrieve metadata for virtual SQL Server instance '{0}'", 
                    instanceCredentials.VirtualServerName);
                
                instance.MetadataError = new ServerError(e);
            }

            return instance;
        }

        /// <summary>
        /// Precedence is: per-instance credentials, which may be told to use the default login;
        /// otherwise Windows authentication with the default login if given. ServerName is always
        /// reset to the host, or to the virtual server when the instance belongs to a cluster.
        /// </summary>
        private static ConnectionInfo GetConnectionInfo(string host, Instance instance, MetadataCredentials metadataCredentials,
            SqlClusterMetadata sqlClusterMetadata)
        {
            ConnectionInfo connectionInfo = null;
            if (metadataCredentials != null &&
                metadataCredentials.SqlCredentials != null)
            {
                // The first entry whose instance name matches case-insensitively wins.
                var instanceCredentials = metadataCredentials.SqlCredentials.InstancesCredentials
                    .FirstOrDefault(x => string.Equals(x.InstanceName, instance.Name, StringComparison.OrdinalIgnoreCase));
                
                if (instanceCredentials != null)
                {
                    connectionInfo = instanceCredentials.ToConnectionInfo();
                    // With UseDefaultCredentials, the per-instance entry's login is replaced by
                    // the default login while its Windows-authentication flag is kept. Missing
                    // defaults raise ArgumentException here rather than falling back.
                    if (instanceCredentials.UseDefaultCredentials)
                    {
                        if (metadataCredentials.DefaultCredentials != null)
                        {
                            connectionInfo.UserName = metadataCredentials.DefaultCredentials.UserName;
                            connectionInfo.Password = metadataCredentials.DefaultCredentials.PasswordDecrypted;
                        }
                        else
                        {
                            var messageFormat = SafeFormatter.Format(MetadataLocalization.Culture, MetadataLocalization.DefaultCredentialsAreNotSpecified);
                            throw new ArgumentException(messageFormat);
                        }
                    }
                }
            }

            // Reached when no credentials were supplied or no entry matched the instance; the
            // default login, if present, is filled in, although ToServerConnection does not pass
            // it on under Windows authentication.
            if (connectionInfo == null)
            {
                connectionInfo = new ConnectionInfo {
                    ServerName = host,
                    InstanceName = instance.Name,
                    UseWindowsAuthentication = true
                };

                if (metadataCredentials != null &&
                    metadataCredentials.DefaultCredentials != null)
                {
                    connectionInfo.UserName = metadataCredentials.DefaultCredentials.UserName;
                    connectionInfo.Password = metadataCredentials.DefaultCredentials.PasswordDecrypted;
                }
            }

            // Per-instance credentials name the local machine; the target is the host, or the
            // virtual server set below for a clustered instance.
            connectionInfo.ServerName = host;
            if (sqlClusterMetadata != null && sqlClusterMetadata.HasVirtualInstances)
            {
                // SingleOrDefault throws InvalidOperationException if two virtual instances name
                // the same local instance. Example: instance "sql1" on host "nodeA" with
                // LocalInstanceName "SQL1" and VirtualServerName "vs01" gives ServerName "vs01"
                // and IsCluster true.
                var virtualInstance = sqlClusterMetadata.VirtualInstances.SingleOrDefault(x =>
                    string.Equals(x.LocalInstanceName, instance.Name, StringComparison.OrdinalIgnoreCase));
               
                if (virtualInstance != null)
                {
                    connectionInfo.ServerName = virtualInstance.VirtualServerName;
                    instance.IsCluster = true;
                    instance.SqlVirtualServerName = virtualInstance.VirtualServerName;
                }
            }

            // Every connection info built here is marked remote and carries the version from the
            // instance summary.
            connectionInfo.Version = instance.Version;
            connectionInfo.IsRemote = true;
            return connectionInfo;
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "This method never throw any exceptions")]
        void GatherFullSqlInstanceMetadata(Instance instanceMetadata, ISqlInteractionHelper sqlInteractionHelper, bool useSqlQuery)
        {
            System.Diagnostics.Stopwatch timer = new System.Diagnostics.Stopwatch();
            timer.Start();
            try
            {
                sqlInteractionHelper.FillSqlInstanceMetadata(instanceMetadata, useSqlQuery);
            }
            catch (Exception e)
            {
                // The error is kept on the instance instead of thrown, so callers looping over
                // several instances continue.
                instanceMetadata.MetadataError = new ServerError(e);

                var bfName = SafeFormatter.Format(MetadataLocalization.Culture, MetadataLocalization.ErrorGatheringFullMssqlMetadata, instanceMetadata.Name);
                // The first failure for an instance name is logged at Debug and repeats go to
                // Trace, so an instance that keeps failing adds one Debug entry per service
                // lifetime.
                if (!_instancesWhoseErrorLogged.Contains(instanceMetadata.Name))
                {
                    _logger.DebugException(e, bfName);
                    _instancesWhoseErrorLogged.Add(instanceMetadata.Name);
                }
                else
                {
                    _logger.TraceException(e, bfName);
                }
            }
            timer.Stop();
            // The elapsed time is logged whether the fill succeeded or failed.
            _logger.Debug("{0}: Get full SQL instance metadata took: {1}", instanceMetadata.Name, timer.Elapsed);
        }
    }
}
