using System;
using Microsoft.SqlServer.Management.Common;

namespace Replay.Common.Contracts.Sql
{
    /// <summary>
    /// Opens an SMO connection to an instance, trying its enabled protocols in turn.
    /// </summary>
    public interface IServerConnectionFactory
    {
        ServerConnection Create(ConnectionInfo connectionInfo, TimeSpan connectionTimeout, TimeSpan executionTimeout,
            TimeSpan sqlDatabaseLockTimeout, bool nonPooledConnection, bool reestablishWmiConnection);
    }
}
