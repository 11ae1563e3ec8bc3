using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Management;
using System.ServiceProcess;
using Replay.Common.Contracts.Metadata.Sql;
using Replay.Common.Contracts.Sql;
using Replay.Common.Contracts.WmiApi;
using Replay.Localization.Base.Contracts;
using Replay.Logging;

namespace Replay.Common.Implementation.Sql
{
    /// <summary>
    /// Custom wmi provider for sql server.
    /// Helps to dynamically determine version of sql server instance
    /// </summary>
    public class WmiSqlServerProvider : IWmiSqlServerProvider
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="WmiSqlServerProvider"/> class.
        /// </summary>
        /// <param name="wmiFactory">Wmi factory</param>
        /// <param name="sqlInstancesInteractor">sql instances interactor, used to determine version of sql server</param>
        public WmiSqlServerProvider(IWmiFactory wmiFactory, ISqlInstancesInteractor sqlInstancesInteractor)
        {
            _wmiFactory = wmiFactory;
            _sqlInstancesInteractor = sqlInstancesInteractor;
            _existingWmi = new Dictionary<string, IWmi>();
        }
        
        #region Implementation of IWmiSqlServerProvider

        /// <summary>
        /// Gets the wmi object based on factory.
        /// </summary>
        /// <param name="connectionInfo">The connection info.</param>
        /// <param name="reestablishWmiConnection">If true wmi object will be recreated.</param>
        /// <returns> Wmi object with expected namespace corresponding to host and instance</returns>
        public IWmi GetWmiObject(ConnectionInfo connectionInfo, bool reestablishWmiConnection = false)
        {
            // An Invalid version is resolved by scanning the installed instances, and the result
            // is written back into the caller's ConnectionInfo, so later calls with the same
            // object skip the lookup.
            if (connectionInfo.Version == SqlServerVersion.Invalid)
                connectionInfo.Version = DetermineInstanceVersion(connectionInfo.InstanceName);
            // The cache key is host plus version, not instance name, so two instances of the same
            // version on one host share one WMI object, e.g. "SRV1-Sql2019".
            var key = string.Format(CultureInfo.InvariantCulture, "{0}-{1}", connectionInfo.ServerName, connectionInfo.Version);
            IWmi wmi;
            // When reestablishWmiConnection is true, a fresh object replaces any cached entry even
            // if one exists; otherwise the cached one is returned as is.
            if (reestablishWmiConnection || !_existingWmi.TryGetValue(key, out wmi))
            {
                wmi = GetSqlServerNamespace(connectionInfo);
                // The old entry is removed before Add because Dictionary.Add throws on a duplicate
                // key, which would happen on every forced reconnect.
                if (_existingWmi.ContainsKey(key))
                    _existingWmi.Remove(key);
                _existingWmi.Add(key, wmi);
            }
            // This trace runs on both paths, including right after a new object was created.
            _logger.Trace("The existing Wmi object for {0} has been used", connectionInfo.Version);
            return wmi;
        }

        /// <summary>
        /// Clear the internal cache of wmi objects
        /// Can be used to force the recreation of a wmi object.
        /// </summary>
        public void ClearCache()
        {
            // The dictionary is not synchronized, so clearing it while another thread calls
            // GetWmiObject is not guarded here.
            _existingWmi.Clear();
            _logger.Debug("Existing SQL WMI objects cache was cleared");
        }

        /// <summary>
        /// Creates the wmi object with the sql server namespace matching the instance version.
        /// </summary>
        private IWmi GetSqlServerNamespace(ConnectionInfo connectionInfo)
        {
            const string baseNamespace = @"root\Microsoft\SqlServer\ComputerManagement";
            var wmiNamespace = baseNamespace;
            // Each version appends its own suffix to the base namespace, e.g. Sql2016 gives
            // "root\Microsoft\SqlServer\ComputerManagement13"; Sql2005 uses the base namespace
            // with no suffix, and Sql2008 and Sql2008R2 share "10".
            switch (connectionInfo.Version)
            {
                case SqlServerVersion.Sql2005:
                    break;
                case SqlServerVersion.Sql2008:
                    wmiNamespace += "10";
                    break;
                case SqlServerVersion.Sql2008R2:
                    wmiNamespace += "10";
                    break;
                case SqlServerVersion.Sql2012:
                    wmiNamespace += "11";
                    break;
                case SqlServerVersion.Sql2014:
                    wmiNamespace += "12";
                    break;
                case SqlServerVersion.Sql2016:
                    wmiNamespace += "13";
                    break;
                case SqlServerVersion.Sql2017:
                    wmiNamespace += "14";
                    break;
                case SqlServerVersion.Sql2019:
                    wmiNamespace += "15";
                    break;
                case SqlServerVersion.Sql2022:
                    wmiNamespace += "16";
                    break;
                // Any version not listed, Invalid included, throws, so a newly supported version
                // needs its own case here.
                default:
                    throw new NotSupportedException(SafeFormatter.Format(SqlLocalization.Culture, SqlLocalization.SqlServerVersionIsNotSupported, connectionInfo.Version));
            }
            _logger.Debug("Creating new Wmi object with namespace {0} for SQL version {1} for host {2}", wmiNamespace, connectionInfo.Version, connectionInfo.ServerName);
            // Local connections pass null host and credentials so the factory uses the local
            // machine and the current identity; only remote ones send the stored user name and
            // password.
            return connectionInfo.IsRemote
                ? _wmiFactory.Create(connectionInfo.ServerName, connectionInfo.UserName, connectionInfo.Password, wmiNamespace, AuthenticationLevel.Default)
                : _wmiFactory.Create(null, null, null, wmiNamespace, AuthenticationLevel.Default);
        }

        /// <summary>
        /// Determines the instance version from service information
        /// </summary>
        /// <param name="instanceName">Name of the instance.</param>
        private SqlServerVersion DetermineInstanceVersion(string instanceName)
        {
            _logger.Debug("Getting version of {0} from service information", instanceName);
            var stopwatch = new Stopwatch();
            stopwatch.Start();
            // SingleOrDefault throws if two instances share the name under a case-insensitive
            // match; when there is no match, null is returned and turned into an ArgumentException
            // below.
            var instance = _sqlInstancesInteractor.GetSupportedInstancesSummaryInfo()
                .SingleOrDefault(x => string.Equals(x.Name, instanceName, StringComparison.OrdinalIgnoreCase));
            stopwatch.Stop();
            _logger.Trace("Gathering of sql instances summary info took {0}", stopwatch.Elapsed);

            if (instance == null)
                throw new ArgumentException(string.Format(SqlLocalization.Culture, SqlLocalization.NoneExistingSqlServerInstance, instanceName), "instanceName");
            return instance.Version;
        }

        #endregion

        /// <summary>
        /// The logger instance.
        /// </summary>
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Cache of wmi objects keyed by host and sql server version.
        /// </summary>
        private readonly Dictionary<string, IWmi> _existingWmi;

        /// <summary>
        /// The WMI factory.
        /// </summary>
        private readonly IWmiFactory _wmiFactory;

        /// <summary>
        /// The sql instances interactor, used to determine version of sql server
        /// </summary>
        private readonly ISqlInstancesInteractor _sqlInstancesInteractor;
    }
}
