/*
 * Opens an SMO server connection by trying protocol-specific connection builders in a fixed order,
 * using a cache of enabled protocols kept per server and instance. Create first tries the protocol
 * list cached for the key. On a cache miss, or when every attempt fails, it asks WMI for the
 * instance's enabled protocols, appends a default entry (and a Tcp entry for remote servers),
 * replaces the cache entry and tries again. Each attempt applies the caller's timeouts and pooling
 * flag and records its own exception. A final failure surfaces as one AggregateException holding
 * only the second round's failures.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Replay.Common.Contracts.Metadata.Sql;
using Replay.Common.Contracts.Sql;
using Replay.Common.Implementation.Sql;
using Replay.Logging;

namespace Replay.Common.Implementation.Metadata.Sql
{
    public class ServerConnectionFactory : IServerConnectionFactory
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private const string ProtocolNameProperty = "ProtocolName";

        /// <summary>
        /// Filled with the instance name by string.Format and run through WMI; ProtocolNameProperty
        /// is read from each returned row to name an enabled protocol.
        /// </summary>
        private const string SelectServerNetworkProtocolQuery = "SELECT * FROM ServerNetworkProtocol WHERE InstanceName = '{0}' AND Enabled = 'True'";

        /// <summary>
        /// These values are matched by substring against cached protocol names in TryConnect, so an
        /// entry matches when its name contains the text; string.Contains compares ordinally, so
        /// case matters.
        /// </summary>
        private const string Tcp = "Tcp";
        private const string SharedMemory = "Sm";
        private const string NamedPipe = "Np";
        private const string Default = "default";

        private readonly IServerConnectionBuilder _tcp;
        private readonly IServerConnectionBuilder _sharedMemory;
        private readonly IServerConnectionBuilder _namedPipe;
        private readonly IServerConnectionBuilder _default;

        private readonly IWmiSqlServerProvider _wmiSqlServerProvider;

        /// <summary>
        /// Keyed by GetCacheKey. Create replaces each value as a whole, and the value is shared by
        /// every caller, so a builder that writes to a NetworkProtocolInfo it receives changes the
        /// cached entry for later calls too.
        /// </summary>
        private readonly ConcurrentDictionary<string, NetworkProtocolInfoCollection> _connectionConfigurationCache;

        public ServerConnectionFactory(IWmiSqlServerProvider wmiSqlServerProvider, 
                                       IServerConnectionBuilder tcp,
                                       IServerConnectionBuilder sharedMemory,
                                       IServerConnectionBuilder namedPipe,
                                       IServerConnectionBuilder defaultBuilder)
        {
            _wmiSqlServerProvider = wmiSqlServerProvider;

            _tcp = tcp;
            _sharedMemory = sharedMemory;
            _namedPipe = namedPipe;
            _default = defaultBuilder;

            _connectionConfigurationCache = new ConcurrentDictionary<string, NetworkProtocolInfoCollection>();
        }

        /// <summary>
        /// Returns a connected ServerConnection or throws AggregateException.
        /// reestablishWmiConnection is passed only to the WMI lookup, which runs only after the
        /// cached round fails or finds no cache entry.
        /// </summary>
        public Microsoft.SqlServer.Management.Common.ServerConnection Create(ConnectionInfo connectionInfo,
                                                                              TimeSpan connectionTimeout,
                                                                              TimeSpan executionTimeout,
                                                                              TimeSpan sqlDatabaseLockTimeout, 
                                                                              bool nonPooledConnection,
                                                                              bool reestablishWmiConnection)
        {
            // Collects one exception per failed protocol attempt; on the first call for a key the
            // cache is empty, so the first round adds nothing and makes no connection attempt.
            var connectionExceptions = new List<Exception>();

            Microsoft.SqlServer.Management.Common.ServerConnection serverConnection;

            // if the cache is available then try to use the information there
            if (TryGetCachedServerConnection(connectionInfo,
                                             connectionTimeout,
                                             executionTimeout,
                                             sqlDatabaseLockTimeout,
                                             nonPooledConnection,
                                             connectionExceptions,
                                             out serverConnection))
            {
                return serverConnection;
            }

            // if can't connect using cached information then pull the information
            _logger.Warn("Cannot connect to {0} using configuration cache. Trying to connect using fresh protocol information", connectionInfo.InstanceName);

            // Exceptions other than WmiException raised during the lookup escape Create here,
            // leaving the cache unchanged.
            var determinedProtocolInfos = DetermineProtocolInformation(connectionInfo, reestablishWmiConnection);

            // update cache and try to connect
            string cacheKey = GetCacheKey(connectionInfo);

            // Replaces any stale list with the fresh one; when several callers refresh the same
            // key at once, the last writer wins.
            _connectionConfigurationCache.AddOrUpdate(cacheKey,
                                                      determinedProtocolInfos,
                                                      (key, oldValue) => determinedProtocolInfos);

            // Drops failures from the cached round so the thrown AggregateException reports only
            // attempts made against the fresh protocol list.
            connectionExceptions.Clear();

            if (TryGetCachedServerConnection(connectionInfo,
                                             connectionTimeout,
                                             executionTimeout,
                                             sqlDatabaseLockTimeout,
                                             nonPooledConnection,
                                             connectionExceptions,
                                             out serverConnection))
            {
                return serverConnection;
            }

            throw new AggregateException(MetadataLocalization.FailedToConnectSqlServerUsingAllPossibleProtocolsMessage,
                                         connectionExceptions);
        }

        /// <summary>
        /// For ServerName srv and InstanceName inst the key is srv\inst; an empty instance name
        /// gives srv\ as the key.
        /// </summary>
        private static string GetCacheKey(ConnectionInfo connectionInfo)
        {
            string cacheKey = string.Format(CultureInfo.InvariantCulture, @"{0}\{1}", connectionInfo.ServerName, connectionInfo.InstanceName);
            return cacheKey;
        }

        /// <summary>
        /// Returns false without any attempt when the key has no cache entry. Otherwise the ||
        /// chain tries Tcp, shared memory, named pipe and default in that order and stops at the
        /// first builder that connects. Each failed try appends to connectionExceptions, and a
        /// builder with no matching protocol entry is skipped without adding anything.
        /// </summary>
        private bool TryGetCachedServerConnection(ConnectionInfo connectionInfo,
                                                  TimeSpan connectionTimeout,
                                                  TimeSpan executionTimeout,
                                                  TimeSpan sqlDatabaseLockTimeout,
                                                  bool nonPooledConnection,
                                                  List<Exception> connectionExceptions,
                                                  out Microsoft.SqlServer.Management.Common.ServerConnection connection)
        {
            connection = null;
            NetworkProtocolInfoCollection cachedProtocolInfos;

            string cacheKey = GetCacheKey(connectionInfo);

            if (_connectionConfigurationCache.TryGetValue(cacheKey, out cachedProtocolInfos) &&
                (TryConnect(_tcp, connectionInfo, connectionTimeout, executionTimeout, sqlDatabaseLockTimeout, nonPooledConnection, connectionExceptions, Tcp, cachedProtocolInfos, out connection) ||
                 TryConnect(_sharedMemory, connectionInfo, connectionTimeout, executionTimeout, sqlDatabaseLockTimeout, nonPooledConnection, connectionExceptions, SharedMemory, cachedProtocolInfos, out connection) ||
                 TryConnect(_namedPipe, connectionInfo, connectionTimeout, executionTimeout, sqlDatabaseLockTimeout, nonPooledConnection, connectionExceptions, NamedPipe, cachedProtocolInfos, out connection) ||
                 TryConnect(_default, connectionInfo, connectionTimeout, executionTimeout, sqlDatabaseLockTimeout, nonPooledConnection, connectionExceptions, Default, cachedProtocolInfos, out connection)))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Builds the list in this order: the names WMI reports as enabled for the instance, then a
        /// default entry, then a Tcp entry for remote servers. The order matters only among entries
        /// that match the same builder, where TryConnect takes the first.
        /// </summary>
        private NetworkProtocolInfoCollection DetermineProtocolInformation(ConnectionInfo connectionInfo, bool reestablishWmiConnection)
        {
            var sqlConnectionInfo = string.Format(CultureInfo.InvariantCulture, SelectServerNetworkProtocolQuery, connectionInfo.InstanceName);

            var protocolInfos = new NetworkProtocolInfoCollection();

            try
            {
                var wmi = _wmiSqlServerProvider.GetWmiObject(connectionInfo, reestablishWmiConnection);

                var enabledProtocols = wmi.ExecuteQuery(sqlConnectionInfo,
                                                        x => x.GetPropertyValue(ProtocolNameProperty).ToString());
              
                foreach (var protocol in enabledProtocols)
                {
                    protocolInfos.Add(new NetworkProtocolInfo
                                          {
                                              ProtocolName = protocol
                                          });
                }
            }
            catch (Contracts.WmiApi.WmiException ex)
            {
                // A WMI failure is only logged; the list falls back to the entries added below, so
                // Create can still try the default builder and, for remote servers, Tcp.
                _logger.ErrorException(ex, "Cannot get enabled protocols to connect to {0}. So we will use default settings", connectionInfo.InstanceName);
            }

            // always try to connect to default instance
            protocolInfos.Add(new NetworkProtocolInfo
                                  {
                                      ProtocolName = Default,
                                  });

            // A remote server always gets a Tcp entry, even when WMI failed. If WMI already
            // reported a Tcp protocol, that earlier entry is the one TryConnect picks.
            if (connectionInfo.IsRemote)
            {
                protocolInfos.Add(new NetworkProtocolInfo
                                      {
                                          ProtocolName = Tcp
                                      });
            }

            return protocolInfos;
        }

        /// <summary>
        /// Connects with the builder for one protocol if the list holds an entry whose name
        /// contains that protocol text, and returns false without trying if not. Every exception
        /// from building, configuring or connecting is caught, logged and wrapped in
        /// CannotConnectSqlSpecifiedProtocolException, so one protocol failing lets the caller move
        /// on to the next.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "We need to catch all exceptions")]
        private static bool TryConnect(IServerConnectionBuilder connectionBuilder,
                                       ConnectionInfo connectionInfo,
                                       TimeSpan connectionTimeout,
                                       TimeSpan executionTimeout,
                                       TimeSpan sqlDatabaseLockTimeout,
                                       bool nonPooledConnection,
                                       ICollection<Exception> connectionExceptions,
                                       string protocol,
                                       IEnumerable<NetworkProtocolInfo> enabledProtocols,
                                       out Microsoft.SqlServer.Management.Common.ServerConnection connection)
        {
            connection = null;

            var protocolInfo = enabledProtocols.FirstOrDefault(x => x.ProtocolName.Contains(protocol));
            if (protocolInfo != null)
            {
                try
                {
                    connection = connectionBuilder.Create(connectionInfo, protocolInfo);
                    // Convert.ToInt32 rounds the double to the nearest integer, halves to even: 30
                    // s gives 30 and 2.5 s gives 2. A value beyond Int32 range throws
                    // OverflowException, which the catch records as a failed attempt.
                    connection.ConnectTimeout = Convert.ToInt32(connectionTimeout.TotalSeconds);
                    connection.StatementTimeout = Convert.ToInt32(executionTimeout.TotalSeconds);
                    connection.LockTimeout = Convert.ToInt32(sqlDatabaseLockTimeout.TotalSeconds);
                    connection.NonPooledConnection = nonPooledConnection;
                    connection.Connect();
                    return true;
                }
                catch (Exception ex)
                {
                    _logger.WarnException(ex, MetadataLocalization.FailedToConnectSqlServer, protocol);
                    connectionExceptions.Add(new CannotConnectSqlSpecifiedProtocolException(string.Format(CultureInfo.InvariantCulture, MetadataLocalization.FailedToConnectSqlServer, protocol), ex));
                }
            }
            return false;
        }
    }
}
