/*
 * Builds an SMO ServerConnection for an instance without forcing a network protocol. The target
 * name is worked out only when the caller's NetworkProtocolInfo has none. It is then stored back
 * into that object, so later calls with the same object reuse it.
 */
using System.Globalization;
using Microsoft.SqlServer.Management.Common;
using Replay.Common.Contracts.Metadata.Sql;
using Replay.Common.Contracts.Sql;

namespace Replay.Common.Implementation.Metadata.Sql
{
    /// <summary>
    /// Default server connection builder
    /// </summary>
    public class DefaultServerConnectionBuilder : IServerConnectionBuilder
    {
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
                // Server and instance are always joined with a backslash, e.g. server "db01" and
                // instance "SQL2019" give "db01\SQL2019"; unlike the shared-memory builder, the
                // name MSSQLSERVER gets no special case.
                protocolInfo.ServerNameForConnect = string.Format(CultureInfo.InvariantCulture, @"{0}\{1}", connectionInfo.ServerName, 
                    connectionInfo.InstanceName);
            }
            return connectionInfo.ToServerConnection(protocolInfo.ServerNameForConnect, NetworkProtocol.NotSpecified);
        }
    }
}
