using Replay.Common.Contracts.WmiApi;

namespace Replay.Common.Contracts.Sql
{
    /// <summary>
    /// WMI sessions on the SQL Server ComputerManagement namespace of an instance's host.
    /// </summary>
    public interface IWmiSqlServerProvider
    {
        IWmi GetWmiObject(ConnectionInfo connectionInfo, bool reestablishWmiConnection = false);

        void ClearCache();
    }
}
