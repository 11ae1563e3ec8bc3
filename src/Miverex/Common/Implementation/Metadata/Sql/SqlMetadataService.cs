/*
 * Collects SQL Server metadata for the local machine in three ways. It builds a quick per-instance
 * summary, a full per-instance pass over a live connection, and a pass for virtual (clustered)
 * instances with caller-supplied credentials. Every public entry point starts from the instances
 * interactor's list of supported instances. The full passes work out connection info, re-read
 * settings from the configuration service, open a helper from the factory, and let that helper
 * fill an Instance. Failures are caught and logged or recorded as MetadataError instead of being
 * thrown. A collection shared across calls makes the first failure per instance name log at debug
 * level and later ones at trace.
 */
using Miverex.Common.Contracts;
using Miverex.Common.Contracts.Metadata;
using Miverex.Common.Contracts.Metadata.Cluster;
using Miverex.Common.Contracts.Metadata.Sql;
using Miverex.Common.Contracts.Sql;
using Miverex.Common.Contracts.Win32Api;
using Miverex.Localization.Base.Contracts;
using Miverex.ServiceHost.Contracts.Configuration;
using Miverex.ServiceHost.Contracts.Services;
using Miverex.ServiceHost.Implementation.Configuration;
using Miverex.ServiceHost.Implementation.Services;
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Management;
using System.Threading.Tasks;

using ILogger = Miverex.Logging.ILogger;
using LoggerFactory = Miverex.Logging.LoggerFactory;
using System.Collections.ObjectModel;

namespace Miverex.Common.Implementation.Metadata.Sql
{
    /// <summary>
    /// Configurable service bound to the configuration section named by ServiceConfigurationName;
    /// the same name is used when settings are re-read for each instance.
    /// </summary>
    [SuppressMessage("Microsoft.Design", "CA1063:ImplementIDisposableCorrectly",
        Justification = "No sense to override the base class Dispose.")]
    public class SqlMetadataService : ConfigurableService<SqlMetadataConfiguration>, ISqlMetadataService
    {
        // -------------------------------------------------------------------------------------------------------------
        // CONST
        // -------------------------------------------------------------------------------------------------------------
        #region CONST

        public const string ServiceConfigurationName = "SqlMetadataService";

        /// <summary>
        /// Labels passed with the install path to the volume lookup in GetSqlSummaryMetadata.
        /// </summary>
        private const string InstallPathType = "install";
        private const string PathType = "SQL";

        #endregion CONST

        // -------------------------------------------------------------------------------------------------------------
        // FIELDS
        // -------------------------------------------------------------------------------------------------------------
        #region FIELDS

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Win32 access, used only to build the path helper.
        /// </summary>
        private readonly IWin32 _win32;
        private readonly ISqlInstancesInteractor _sqlInstancesInteractor;
        private readonly ISqlInteractionHelperFactory _sqlInteractionHelperFactory;
        private readonly MetadataPathHelper _metadataPathHelper;
        /// <summary>
        /// Instance names whose gathering failure has already been logged at debug level.
        /// Collection.Contains uses default, case-sensitive string equality, so names differing
        /// only in case are tracked separately. The collection lives as long as the service and is
        /// never cleared.
        /// </summary>
        private readonly ICollection<string> _instancesWhoseErrorLogged = new Collection<string>();

        #endregion FIELDS

        // -------------------------------------------------------------------------------------------------------------
        // CONSTRUCTORS
        // -------------------------------------------------------------------------------------------------------------
        #region CONSTRUCTORS

        /// <summary>
        /// ..ctor for SqlMetadataService
        /// </summary>
        public SqlMetadataService(IConfigurationService configurationService, ISqlInstancesInteractor sqlInstancesInteractor, ISqlInteractionHelperFactory sqlInteractionHelperFactory, IWin32 win32)
            : base(configurationService, ServiceConfigurationName, true)
        {
            _win32 = win32;
            _sqlInstancesInteractor = sqlInstancesInteractor;
            _sqlInteractionHelperFactory = sqlInteractionHelperFactory;
            // The path helper receives _win32, so _win32 must be assigned first or the helper
            // would get null.
            _metadataPathHelper = new MetadataPathHelper(_win32, _logger);
        }

        #endregion CONSTRUCTORS

        // -------------------------------------------------------------------------------------------------------------
        // ISqlMetadataService
        // -------------------------------------------------------------------------------------------------------------
        #region ISqlMetadataService

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "Metadata gathering should never throw an exception")]
        public SqlMetadata GetSqlMetadata(MetadataCredentials metadataCredentials, SqlClusterMetadata sqlClusterMetadata)
        {
            // Entry point for the full pass: one Instance per supported instance, each with
            // connection-based details where a connection is attempted.
            _logger.Trace("Start gathering full sql metadata");

            var sqlMetadata = new SqlMetadata();

            try
            {
                // The private overload catches errors from the helper itself, but not from
                // connection info or helper creation. If either of those throws, this loop stops.
                // Instances already added stay in the result, and the error is recorded once on
                // the whole result.
                foreach (var instanceSummaryMetadata in _sqlInstancesInteractor.GetSupportedInstancesSummaryInfo())
                {
                    sqlMetadata.Instances.Add(GetFullSqlInstanceMetadata(metadataCredentials, instanceSummaryMetadata, sqlClusterMetadata));
                }
            }
            catch (Exception ex)
            {
                _logger.ErrorException(ex, "Failed to gather full agent's SQL metadata");
                // Recording the error on the result instead of rethrowing lets callers receive
                // partial metadata.
                sqlMetadata.MetadataError = new Common.Contracts.WCFClientBase.ServerError(ex);
            }

            _logger.Trace("Finished gathering full sql metadata");

            return sqlMetadata;
        }

        public Task<SqlMetadata> GetSqlMetadataAsync(MetadataCredentials metadataCredentials, SqlClusterMetadata sqlClusterMetadata)
        {
            // Runs the synchronous gather on a task; GetSqlMetadata traps its own errors, so they
            // arrive in the task result as MetadataError.
            return Task<SqlMetadata>.Factory.StartNew(() => GetSqlMetadata(metadataCredentials, sqlClusterMetadata)).IgnoreExceptions();
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "Metadata gathering should never throw an exception")]
        public SqlMetadata GetVirtualSqlMetadata(IEnumerable<VirtualInstanceCredentials> instancesCredentials)
        {
            // Full pass for virtual instances, driven by the caller's credentials rather than by
            // local discovery alone.
            var virtualSqlMetadata = new SqlMetadata();

            try
            {
                var instances = _sqlInstancesInteractor.GetSupportedInstancesSummaryInfo();
                // Keeps only the credentials whose InstanceName matches a supported local
                // instance, ignoring case. Credentials for unknown instances are dropped without
                // an error. Two credentials naming the same instance each produce their own entry.
                foreach (var vitalInstanceCredentials in instancesCredentials
                    .Where(c => instances.Any(i => string.Equals(i.Name, c.InstanceName, StringComparison.OrdinalIgnoreCase))))
                {
                    // This overload catches all of its own errors, so a failing virtual instance
                    // gets its own MetadataError and the loop continues.
                    virtualSqlMetadata.Instances.Add(GetFullSqlInstanceMetadata(vitalInstanceCredentials));
                }
            }
            catch (Exception ex)
            {
                _logger.ErrorException(ex, "Failed to gather SQL metadata for virtual SQL Server instance");
                virtualSqlMetadata.MetadataError = new Common.Contracts.WCFClientBase.ServerError(ex);
            }


            return virtualSqlMetadata;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "Metadata gathering should never throw an exception")]
        public SqlSummaryMetadata GetSqlSummaryMetadata()
        {
            // Summary pass: no SQL connection, only discovery data plus path and volume details.
            var metadata = new SqlSummaryMetadata();

            try
            {
                foreach (var instanceMetadata in _sqlInstancesInteractor.GetSupportedInstancesSummaryInfo())
                {
                    // The path helper may rewrite InstallPath and set DisplayInstallPath through
                    // these callbacks. The volume lookup must come after it so that it sees the
                    // rewritten InstallPath.
                    _metadataPathHelper.SetDisplayPathByPathName(instanceMetadata.InstallPath,
                        x => instanceMetadata.InstallPath = x, y => instanceMetadata.DisplayInstallPath = y);
                    instanceMetadata.InstallVolume = _metadataPathHelper.GetVolumeNameByFileName(instanceMetadata.InstallPath, InstallPathType, PathType);
                    metadata.Instances.Add(instanceMetadata);
                }
            }
            catch (Exception ex)
            {
                // Failures are only logged at debug level and are not put on the result; instances
                // added before the failure are still returned.
                _logger.DebugException(ex, "Failed to get agent summary metadata");
            }

            return metadata;
        }

        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate",
            Justification = "Shouldn't be a property")]
        public Task<SqlSummaryMetadata> GetSqlSummaryMetadataAsync()
        {
            // GetSqlSummaryMetadata catches its own errors, so this task normally completes with a
            // result even when discovery fails.
            return Task.Factory.StartNew(() => GetSqlSummaryMetadata());
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "Metadata gathering shouldn't throw exceptions")]
        public static void SetVirtualSqlInstanceInformation(ManagementBaseObject obj,
            ClusterResource resource,
            IDictionary<string, IEnumerable<ManagementObject>> preFetchedData)
        {
            // Resources that are not SqlVirtualInstance, or a null WMI object, are left untouched.
            var virtualInstance = resource as SqlVirtualInstance;
            if (virtualInstance != null && obj != null)
            {
                try
                {
                    // The names come from the cluster resource's embedded PrivateProperties
                    // object. If it is absent, the exception below is caught and stored on the
                    // instance like any other failure.
                    var privateProperties = obj["PrivateProperties"] as ManagementBaseObject;
                    if (privateProperties == null)
                    {
                        throw new ArgumentException(SafeFormatter.Format(MetadataLocalization.Culture,
                            MetadataLocalization.CannotGetSqlInstanceVirtualServerName));
                    }

                    // Convert.ToString returns an empty string for a null property value; a
                    // missing property name throws and ends up in the catch.
                    virtualInstance.VirtualServerName =
                        Convert.ToString(privateProperties.Properties["VirtualServerName"].Value,
                            CultureInfo.InvariantCulture);
                    virtualInstance.LocalInstanceName =
                        Convert.ToString(privateProperties.Properties["InstanceName"].Value,
                            CultureInfo.InvariantCulture);
                }
                catch (Exception ex)
                {
                    // Errors are attached to the virtual instance so the caller still gets the
                    // resource with whatever was set before the failure.
                    virtualInstance.MetadataError = new Common.Contracts.WCFClientBase.ServerError(ex);
                    _logger.DebugException(ex, "Failed to retrieve SQL instance cluster metadata");

                }

            }
        }

        public static void SetSqlAvailabilityGroupInformation(ManagementBaseObject obj,
            ClusterResource resource,
            IDictionary<string, IEnumerable<ManagementObject>> preFetchedData)
        {
        }
        #endregion ISqlMetadataService

        // -------------------------------------------------------------------------------------------------------------
        // Overrides
        // -------------------------------------------------------------------------------------------------------------
        #region Overrides

        protected override void ApplyConfiguration(SqlMetadataConfiguration oldConfiguration, SqlMetadataConfiguration newConfiguration)
        {
        }

        #endregion Overrides

        // -------------------------------------------------------------------------------------------------------------
        // PRIVATE
        // -------------------------------------------------------------------------------------------------------------
        #region PRIVATE

        private Instance GetFullSqlInstanceMetadata(MetadataCredentials metadataCredentials, InstanceSummary instanceSummaryMetadata, SqlClusterMetadata sqlClusterMetadata)
        {
            // Starts from the summary fields, so an instance that is not connected to still
            // reports name, version, state and paths.
            _logger.Trace("Gathering metadata for MSSQL server instance '{0}'", instanceSummaryMetadata.Name);

            var instance = new Instance
            {
                Name = instanceSummaryMetadata.Name,
                Version = instanceSummaryMetadata.Version,
                IsRunning = instanceSummaryMetadata.IsRunning,
                InstallPath = instanceSummaryMetadata.InstallPath,
                InstallVolume = instanceSummaryMetadata.InstallVolume,
                DisplayInstallPath = instanceSummaryMetadata.DisplayInstallPath
            };

            // Connects when the instance is running, or when cluster metadata lists any virtual
            // instances; in that case a stopped local instance is still attempted. Otherwise only
            // summary data is returned, with no MetadataError.
            if (instanceSummaryMetadata.IsRunning || (sqlClusterMetadata != null && sqlClusterMetadata.HasVirtualInstances))
            {
                var stopWatch = new Stopwatch();
                stopWatch.Start();

                // Besides building connection info, this may mark the instance as clustered and
                // set its virtual server name.
                var connectionInfo = GetConnectionInfo(instance, metadataCredentials, sqlClusterMetadata);

                stopWatch.Stop();
                _logger.Debug("{0}: Get credentials took: {1}", instance.Name, stopWatch.Elapsed);

                // Only the user name and authentication mode are logged; the password is never
                // written.
                _logger.Trace("Gathering metadata on authority of user '{0}' with authentication mode '{1}'",
                        connectionInfo.UserName,
                        connectionInfo.UseWindowsAuthentication ? "Windows Authentication" : "SQL Authentication");

                stopWatch.Restart();
                // Settings are read again for each instance, so configuration changes take effect
                // without ApplyConfiguration doing anything.
                var sqlMetadataConfiguration = ConfigurationService.ReadSingleSettingOrDefault(ServiceConfigurationName,
                                                    () => new SqlMetadataConfiguration());
                stopWatch.Stop();
                _logger.Debug("{0}: Read single setting took: {1}", instance.Name, stopWatch.Elapsed);

                stopWatch.Restart();
                // The helper is disposed when the using block ends, even after a failed gather,
                // because GatherFullSqlInstanceMetadata swallows helper errors.
                using (var sqlInteractionHelper = _sqlInteractionHelperFactory.Create(
                        connectionInfo,
                        sqlMetadataConfiguration.ConnectionTimeout,
                        sqlMetadataConfiguration.UseCurrentIdentityForWindowsAuthentication,
                        sqlMetadataConfiguration.ExecutionTimeout,
                        sqlMetadataConfiguration.SqlDatabaseLockTimeout,
                        sqlMetadataConfiguration.NonPooledConnection))
                {
                    GatherFullSqlInstanceMetadata(instance, sqlInteractionHelper, sqlMetadataConfiguration.UseSqlQuery);
                }

                stopWatch.Stop();
                _logger.Debug("{0}: Create Sql interaction helper and get full SQL instance metadata took: {1}", instance.Name, stopWatch.Elapsed);
            }

            return instance;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "Don't care")]
        private Instance GetFullSqlInstanceMetadata(VirtualInstanceCredentials instanceCredentials)
        {
            // Virtual instances are reached through the virtual server name given in their
            // credentials, not through the local machine name.
            _logger.Trace("Gathering metadata for MSSQL server instance '{0}'", instanceCredentials.InstanceName);

            var instanceMetadata = new Instance
            {
                Name = instanceCredentials.InstanceName,
                SqlVirtualServerName = instanceCredentials.VirtualServerName
            };

            // Unlike the other overload, everything is inside the try here, including the settings
            // read and helper creation, so no exception escapes to the caller's loop.
            try
            {
                var sqlMetadataConfiguration = ConfigurationService.ReadSingleSettingOrDefault(ServiceConfigurationName,
                    () => new SqlMetadataConfiguration());

                // The virtual server name is passed in explicitly and serves as the connection's
                // server.
                var connectionInfo = ServerConnectionHelper.ToConnectionInfo(instanceCredentials, instanceCredentials.VirtualServerName);

                using (var sqlInteractionHelper = _sqlInteractionHelperFactory.Create(
                        connectionInfo,
                        sqlMetadataConfiguration.ConnectionTimeout,
                        sqlMetadataConfiguration.UseCurrentIdentityForWindowsAuthentication,
                        sqlMetadataConfiguration.ExecutionTimeout,
                        sqlMetadataConfiguration.SqlDatabaseLockTimeout,
                        sqlMetadataConfiguration.NonPooledConnection))
                {
                    GatherFullSqlInstanceMetadata(instanceMetadata, sqlInteractionHelper, sqlMetadataConfiguration.UseSqlQuery);
                }
            }
            catch (Exception ex)
            {
                _logger.ErrorException(ex, "Failed to retrieve metadata for virtual SQL Server instance '{0}'",
                    instanceCredentials.VirtualServerName);
                instanceMetadata.MetadataError = new Common.Contracts.WCFClientBase.ServerError(ex);
            }

            return instanceMetadata;
        }

        /// <summary>
        /// Builds connection info in this order: explicit per-instance credentials, then Windows
        /// authentication against this machine (with the default credentials if any), then a
        /// cluster override of the server name. For example, if instance SQL01 has no explicit
        /// credentials and the cluster lists LocalInstanceName sql01 with VirtualServerName VS1,
        /// the result is Windows authentication on server VS1, and the instance is marked
        /// IsCluster.
        /// </summary>
        private static ConnectionInfo GetConnectionInfo(Instance instance, MetadataCredentials metadataCredentials, SqlClusterMetadata sqlClusterMetadata)
        {
            ConnectionInfo connectionInfo = null;
            if (metadataCredentials != null && metadataCredentials.SqlCredentials != null)
            {
                // The first credential whose name matches, ignoring case, is used; later
                // duplicates are ignored.
                var instanceCredentials =
                    metadataCredentials.SqlCredentials.InstancesCredentials.FirstOrDefault(
                        x => string.Equals(x.InstanceName, instance.Name, StringComparison.OrdinalIgnoreCase));
                // A matching entry that asks for default credentials falls through to the
                // Windows-authentication branch below.
                if (instanceCredentials != null && !instanceCredentials.UseDefaultCredentials)
                {
                    connectionInfo = ServerConnectionHelper.ToConnectionInfo(instanceCredentials);
                }
            }

            if (connectionInfo == null)
            {
                // Windows authentication stays on even when a default user name and password are
                // attached.
                connectionInfo = new ConnectionInfo
                {
                    ServerName = Environment.MachineName,
                    InstanceName = instance.Name,
                    UseWindowsAuthentication = true
                };

                if (metadataCredentials != null && metadataCredentials.DefaultCredentials != null)
                {
                    connectionInfo.UserName = metadataCredentials.DefaultCredentials.UserName;
                    connectionInfo.Password = metadataCredentials.DefaultCredentials.PasswordDecrypted;
                }
            }

            if (sqlClusterMetadata != null && sqlClusterMetadata.HasVirtualInstances)
            {
                // SingleOrDefault throws if two virtual instances map to the same local name. That
                // exception leaves this method uncaught and ends the loop in GetSqlMetadata.
                var virtualInstance = sqlClusterMetadata.VirtualInstances.SingleOrDefault(x => string.Equals(x.LocalInstanceName, instance.Name, StringComparison.OrdinalIgnoreCase));
                if (virtualInstance != null)
                {
                    // The override applies whichever branch built the connection info, including
                    // explicit per-instance credentials.
                    connectionInfo.ServerName = virtualInstance.VirtualServerName;
                    instance.IsCluster = true;
                    instance.SqlVirtualServerName = virtualInstance.VirtualServerName;
                }
            }

            // Set last so the instance version reaches the connection info on every path.
            connectionInfo.Version = instance.Version;
            return connectionInfo;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "This method never throw any exceptions")]
        private void GatherFullSqlInstanceMetadata(Instance instanceMetadata,
            ISqlInteractionHelper sqlInteractionHelper,
            bool useSqlQuery)
        {
            var timer = new Stopwatch();
            timer.Start();

            try
            {
                // The helper fills the instance in place; anything it set before throwing stays on
                // the instance next to the error.
                sqlInteractionHelper.FillSqlInstanceMetadata(instanceMetadata, useSqlQuery);
            }
            catch (Exception ex)
            {
                // The error is attached to the instance and not rethrown, so callers get
                // per-instance failures without stopping the batch.
                instanceMetadata.MetadataError = new Common.Contracts.WCFClientBase.ServerError(ex);

                var errorMessage = SafeFormatter.Format(MetadataLocalization.Culture,  MetadataLocalization.ErrorGatheringFullMssqlMetadata,
                    instanceMetadata.Name);

                // The first failure for an instance name is logged at debug level and later ones
                // only at trace. This keeps repeated collections of a broken instance from
                // flooding the debug log.
                if (!_instancesWhoseErrorLogged.Contains(instanceMetadata.Name))
                {
                    _logger.DebugException(ex, errorMessage);
                    _instancesWhoseErrorLogged.Add(instanceMetadata.Name);
                }
                else
                {
                    _logger.TraceException(ex, errorMessage);
                }
            }

            // The elapsed time is logged whether or not the gather succeeded.
            timer.Stop();
            _logger.Debug("{0}: Get full SQL instance metadata took: {1}", instanceMetadata.Name, timer.Elapsed);
        }

        #endregion PRIVATE
    }
}
