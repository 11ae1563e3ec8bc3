/*
 * Builds a TCP/IP ServerConnection, working out the server address and storing it on the protocol
 * entry the first time it is needed. Remote servers are addressed by server name and instance. For
 * local instances, WMI is queried for the listening port, and later calls reuse the stored
 * address.
 */
using System;
using System.Globalization;
using Replay.Common.Contracts.Metadata.Sql;
using Replay.Common.Contracts.Sql;
using Replay.Common.Contracts.WmiApi;

namespace Replay.Common.Implementation.Metadata.Sql
{
    public class TcpServerConnectionBuilder : IServerConnectionBuilder
    {
        private readonly IWmiSqlServerProvider _wmiSqlServerProvider;

        public TcpServerConnectionBuilder(IWmiSqlServerProvider wmiSqlServerProvider)
        {
            _wmiSqlServerProvider = wmiSqlServerProvider;
        }

        public Microsoft.SqlServer.Management.Common.ServerConnection Create(ConnectionInfo connectionInfo, NetworkProtocolInfo protocolInfo)
        {
            // The address is resolved only when the entry has none yet, so an entry that already
            // carries one skips the WMI lookup.
            if (string.IsNullOrEmpty(protocolInfo.ServerNameForConnect))
            {
                protocolInfo.ServerNameForConnect = DetermineServerName(connectionInfo);
            }

            return ServerConnectionHelper.ToServerConnection(connectionInfo, protocolInfo.ServerNameForConnect, Microsoft.SqlServer.Management.Common.NetworkProtocol.TcpIp);
        }

        private string DetermineServerName(ConnectionInfo connectionInfo)
        {
            // Remote names need no WMI. An empty or whitespace instance, or exactly MSSQLSERVER
            // (case-sensitive), gives the bare server name; any other instance gives
            // server\instance, e.g. srv\inst.
            if (connectionInfo.IsRemote)
            {
                // For non MSSQLSERVER instance it works only when SQL Browser is started
                return string.IsNullOrWhiteSpace(connectionInfo.InstanceName) || string.Equals(connectionInfo.InstanceName, "MSSQLSERVER")
                           ? connectionInfo.ServerName
                           : string.Format(CultureInfo.InvariantCulture, @"{0}\{1}", connectionInfo.ServerName, connectionInfo.InstanceName);
            }

            string port = null;
            var query = string.Format(CultureInfo.InvariantCulture,
                                      "SELECT * FROM ServerNetworkProtocolProperty " +
                                      "WHERE InstanceName = '{0}' AND (PropertyName = 'TcpDynamicPorts' OR PropertyName = 'TcpPort') " +
                                      " AND IPAddressName = 'IPALL' " +
                                      " AND PropertyStrVal != ''",
                                      connectionInfo.InstanceName);

            var wmi = _wmiSqlServerProvider.GetWmiObject(connectionInfo);
            // The callback runs once per matching row, so when both TcpDynamicPorts and TcpPort
            // have values, the last row returned wins.
            wmi.ExecuteQuery(query,
                             o => { port = o["PropertyStrVal"].ToString(); });

            if (port == null)
            {
                // With no non-empty port under IPALL, no TCP address can be formed, so resolution
                // fails with WmiException.
                throw new WmiException(string.Format(CultureInfo.InvariantCulture,
                                                     "Couldn't find listening port for '{0}' instance.",
                                                     connectionInfo.InstanceName));
            }

            // Server srv, instance inst and port 50000 give srv\inst,50000, with the port named
            // explicitly after the comma.
            var fullInstanceName = string.Format(CultureInfo.InvariantCulture, "{0}\\{1},{2}", connectionInfo.ServerName, connectionInfo.InstanceName, port);
            return fullInstanceName;
        }
    }
}
