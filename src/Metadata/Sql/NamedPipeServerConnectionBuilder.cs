/*
 * Builds a named-pipe ServerConnection whose target is the pipe name the instance reports through
 * WMI. Create looks the pipe up only when the caller's NetworkProtocolInfo has no server name yet,
 * then stores the result there, so the WMI query runs once per protocol-info object. The instance
 * name is escaped before it goes inside a quoted WQL literal. If the pipe name is missing or
 * blank, an exception is thrown before any connection is attempted.
 */
using System;
using System.Globalization;
using Microsoft.SqlServer.Management.Common;
using Replay.Common.Contracts.Metadata.Sql;
using Replay.Common.Contracts.Sql;
using Replay.Common.Contracts.WmiApi;

namespace Replay.Common.Implementation.Metadata.Sql
{
    /// <summary>
    /// Named pipe server connection builder 
    /// </summary>
    public class NamedPipeServerConnectionBuilder : IServerConnectionBuilder
    {
        /// <summary>
        /// WQL template; {0} receives the escaped instance name inside single quotes, and only the
        /// row for the PipeName property is selected.
        /// </summary>
        const string SelectPipeNameValueQuery = @"SELECT * FROM ServerNetworkProtocolProperty WHERE " +
                                                @"InstanceName = '{0}' AND " +
                                                @"PropertyName = 'PipeName'";

        private readonly IWmiSqlServerProvider _wmiSqlServerProvider;

        /// <summary>
        ///     Main constructor
        /// </summary>
        /// <param name="wmiSqlServerProvider"></param>
        public NamedPipeServerConnectionBuilder(IWmiSqlServerProvider wmiSqlServerProvider)
        {
            _wmiSqlServerProvider = wmiSqlServerProvider;
        }

        /// <summary>
        /// Builds SQL server connection
        /// </summary>
        /// <param name="connectionInfo"></param>
        /// <param name="protocolInfo"></param>
        /// <returns></returns>
        public ServerConnection Create(ConnectionInfo connectionInfo, NetworkProtocolInfo protocolInfo)
        {
            if (string.IsNullOrEmpty(protocolInfo.ServerNameForConnect))
            {
                protocolInfo.ServerNameForConnect = DetermineServerName(connectionInfo);
            }
            return connectionInfo.ToServerConnection(protocolInfo.ServerNameForConnect, NetworkProtocol.NamedPipes);
        }

        private string DetermineServerName(ConnectionInfo connectionInfo)
        {
            string pipeName = null;
            var select = string.Format(CultureInfo.InvariantCulture, SelectPipeNameValueQuery, EscapeWqlString(connectionInfo.InstanceName));
            // The WMI object is obtained for the same ConnectionInfo used to connect, so the query
            // runs against the machine being targeted.
            var wmi = _wmiSqlServerProvider.GetWmiObject(connectionInfo, false);
            // Each returned object overwrites pipeName, so with several rows the last one wins;
            // with no rows it stays null.
            wmi.ExecuteQuery(select,
                        o =>
                        {
                            pipeName = o[@"PropertyStrVal"].ToString();
                        }, true);
            
            // Both "no row" and "empty or whitespace value" end here, so Create never passes a
            // blank server name on to ToServerConnection.
            if (string.IsNullOrWhiteSpace(pipeName) )
            {
                throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, @"Couldn't find pipe name for instance {0}", connectionInfo.InstanceName));
            }

            return pipeName;
        }

        private static string EscapeWqlString(string value)
        {
            if (value == null)
            {
                return null;
            }
            // Backslashes are doubled first so the backslash added before each quote is not
            // doubled again; e.g. O'Neil\A becomes O\'Neil\\A. A null name stays null, and
            // string.Format then leaves the quotes empty.
            return value.Replace(@"\", @"\\").Replace(@"'", @"\'");
        }
    }
}
