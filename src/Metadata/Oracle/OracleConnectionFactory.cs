using Oracle.ManagedDataAccess.Client;
using Replay.Common.Contracts.Oracle;
using Replay.Common.Contracts.Oracle.OracleExceptions;
using Replay.Localization.Base.Contracts;
using Replay.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Data.Common;
using System.Globalization;

namespace Replay.Common.Implementation.Metadata.Oracle
{
    /// <summary>
    ///     Provides connection to oracle database db
    /// </summary>
    public class OracleConnectionFactory : IOracleConnectionFactory
    {
        private static ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        ///     Connection string template for SID
        /// </summary>
        private const string ConnectionStringBySIDTemplate =
            "Data Source=(DESCRIPTION=(ADDRESS=(PROTOCOL=TCP)(HOST={0})(PORT={1}))(CONNECT_DATA=(SID={2})));User Id={3};Password={4};DBA Privilege=SYSDBA;";

        /// <summary>
        ///     Connection string template by service name and port listener
        /// </summary>
        private const string ConnectionStringByServiceNameTemplate =
            "Data Source=(DESCRIPTION=(ADDRESS=(PROTOCOL=TCP)(HOST={0})(PORT={1}))(CONNECT_DATA=(SERVICE_NAME={2})));User Id={3};Password={4};DBA Privilege=SYSDBA;";

        /// <summary>
        ///     Connection string template by TNS network alias.
        /// </summary>
        private const string TnsConnectionStringTemplate =
            "Data Source={0};User Id={1};Password={2};DBA Privilege=SYSDBA;";

        /// <summary>
        ///     Connection information containing credentials to connect on protected host
        /// </summary>
        private ConnectionInfo _connectionInfo;

        /// <summary>
        ///     Creates a database connection
        /// </summary>
        /// <param name="connectionInfo">
        ///     Connection information containing credentials to connect on protected host, null if it's under impersonation, first
        ///     connection operation will fail
        /// </param>
        /// <returns>Connection to database</returns>
        /// <exception cref="System.AggregateException">
        ///     Will be thrown if connection to oracle database failed
        /// </exception>
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope",
            Justification = "Connection will be disposed in another place.")]
        public OracleConnection Create(ConnectionInfo connectionInfo)
        {
            // Only a single attempt is made, so this list holds at most one exception. It still
            // becomes the inner exceptions of the AggregateException.
            List<Exception> connectionExceptions = new List<Exception>();
            string connectionString = string.Empty;
            // The connection info is kept in a field so the string builder and the error messages
            // can read it. This makes one factory instance unsuitable for concurrent Create calls.
            _connectionInfo = connectionInfo;
            connectionString = GetConnectionString(connectionString);

            if (TryConnect(connectionString, connectionExceptions, out OracleConnection databaseConnection))
            {
               return databaseConnection;
            }
            // A failure always surfaces as an AggregateException whose inner exception is an
            // OracleConnectionFailedException wrapping the OracleException. Only OracleException
            // is caught, so other exceptions propagate unwrapped.
            throw new AggregateException(
                    SafeFormatter.Format(CultureInfo.InvariantCulture, MetadataLocalization.FailedToConnectOracleInstance,
                        _connectionInfo.InstanceSid), connectionExceptions);
        }

        /// <summary>
        ///     Builds the connection string from the connection information.
        /// </summary>
        /// <param name="connectionString">Initial connection string</param>
        /// <returns>The connection string.</returns>
        private string GetConnectionString(string connectionString)
        {
            string user = _connectionInfo.UserName;
            string password = _connectionInfo.Password;
            // With OS authentication the driver expects user "/" and an empty password; any stored
            // credentials are ignored.
            if (_connectionInfo.UseWindowsAuthentication)
            {
                user = "/";
                password = string.Empty;
            }
            // The alias takes precedence over the service name, and the service name over the SID.
            // With an alias, host and port are resolved by the client from tnsnames.ora under
            // TNS_ADMIN.
            if (!string.IsNullOrEmpty(_connectionInfo.TnsNetworkAlias))
            {
                connectionString = SafeFormatter.Format(CultureInfo.InvariantCulture, TnsConnectionStringTemplate,
                    _connectionInfo.TnsNetworkAlias, user, password);
            }
            else if (!string.IsNullOrEmpty(_connectionInfo.InstanceServiceName))
            {
                connectionString = SafeFormatter.Format(CultureInfo.InvariantCulture,
                    ConnectionStringByServiceNameTemplate, _connectionInfo.HostName, _connectionInfo.Port,
                    _connectionInfo.InstanceServiceName, user, password);
            }
            else
            {
                connectionString = SafeFormatter.Format(CultureInfo.InvariantCulture, ConnectionStringBySIDTemplate,
                    _connectionInfo.HostName,
                    _connectionInfo.Port, _connectionInfo.InstanceSid, user, password);
            }

            return connectionString;
        }

        /// <summary>
        ///     Tries to connect to database
        /// </summary>
        /// <param name="connectionUrlTemplate">Connection string</param>
        /// <param name="connectionExceptions"> Throwed during connection exceptions</param>
        /// <param name="connection">Instance of connection if succeded</param>
        /// <returns>True if connection established or false.</returns>
        private bool TryConnect(string connectionUrlTemplate, ICollection<Exception> connectionExceptions,
            out OracleConnection connection)
        {
            connection = null;
            try
            {
                // Every template adds SYSDBA privilege, so an account without it cannot open any
                // of these connections.
                connection = new OracleConnection(connectionUrlTemplate);
                connection.Open();
                return true;
            }
            catch (OracleException ex)
            {
                if (connection != null)
                {
                    connection.Dispose();
                }

                string errorMessage;
                // The messages include the user name but never the password.
                if (!string.IsNullOrEmpty(_connectionInfo.TnsNetworkAlias))
                {
                    errorMessage =
                        SafeFormatter.Format(CultureInfo.InvariantCulture, MetadataLocalization.FailedToConnectOracleInstanceUsingTnsWithParameters,
                            _connectionInfo.InstanceSid, _connectionInfo.TnsNetworkAlias, _connectionInfo.UserName);
                }
                else
                {
                    errorMessage =
                        SafeFormatter.Format(CultureInfo.InvariantCulture, MetadataLocalization.FailedToConnectOracleInstanceWithParameters,
                            _connectionInfo.InstanceSid, _connectionInfo.HostName, _connectionInfo.Port,
                            _connectionInfo.UserName);
                }

                _logger.ErrorException(ex, errorMessage);

                // Just add and continue
                connectionExceptions.Add(new OracleConnectionFailedException(errorMessage, ex));
            }

            return false;
        }
    }
}
