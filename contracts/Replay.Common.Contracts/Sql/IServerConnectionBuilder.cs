using Microsoft.SqlServer.Management.Common;

namespace Replay.Common.Contracts.Sql
{
    /// <summary>
    /// Builds an unopened SMO connection for one network protocol.
    /// </summary>
    public interface IServerConnectionBuilder
    {
        ServerConnection Create(ConnectionInfo connectionInfo, NetworkProtocolInfo protocolInfo);
    }
}
