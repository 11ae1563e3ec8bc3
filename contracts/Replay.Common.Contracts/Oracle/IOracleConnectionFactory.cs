using Oracle.ManagedDataAccess.Client;

namespace Replay.Common.Contracts.Oracle
{
    /// <summary>
    /// Opens connections to Oracle instances.
    /// </summary>
    public interface IOracleConnectionFactory
    {
        OracleConnection Create(ConnectionInfo connectionInfo);
    }
}
