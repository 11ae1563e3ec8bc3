using Replay.Common.Contracts.Metadata.Sql;

namespace Replay.Common.Contracts.Sql
{
    /// <summary>
    /// Where and as whom to connect to one SQL Server instance.
    /// </summary>
    public class ConnectionInfo
    {
        public string ServerName { get; set; }

        public string InstanceName { get; set; }

        public bool UseWindowsAuthentication { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }

        public SqlServerVersion Version { get; set; }

        public bool IsRemote { get; set; }
    }
}
