/*
 * Builds a shared-memory ServerConnection for an instance. Like the other builders, it computes
 * the target name only when the caller's NetworkProtocolInfo has none, and stores it there for
 * reuse.
 */
using System;
using Microsoft.SqlServer.Management.Common;
using Replay.Common.Contracts.Metadata.Sql;
using Replay.Common.Contracts.Sql;

namespace Replay.Common.Implementation.Metadata.Sql
{
    /// <summary>
    /// Shared memory server connection builder
    /// </summary>
    public class SharedMemoryServerConnectionBuilder : IServerConnectionBuilder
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
                // A blank instance name or the default instance name MSSQLSERVER (any casing)
                // means just the server name, e.g. "db01"; any other instance gives
                // "db01\SQL2019".
                protocolInfo.ServerNameForConnect = string.IsNullOrWhiteSpace(connectionInfo.InstanceName) || 
                    string.Equals(connectionInfo.InstanceName, "MSSQLSERVER", StringComparison.OrdinalIgnoreCase) ? 
                    connectionInfo.ServerName : 
                    connectionInfo.ServerName + @"\" + connectionInfo.InstanceName;
            }
            return connectionInfo.ToServerConnection(protocolInfo.ServerNameForConnect, NetworkProtocol.SharedMemory);
        }
    }
}
