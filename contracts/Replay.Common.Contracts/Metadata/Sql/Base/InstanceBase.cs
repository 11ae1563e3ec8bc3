namespace Replay.Common.Contracts.Metadata.Sql.Base
{
    /// <summary>
    /// What the summary and the full metadata of a SQL Server instance share.
    /// </summary>
    public class InstanceBase
    {
        public string Name { get; set; }

        public SqlServerVersion Version { get; set; }

        public bool IsRunning { get; set; }

        public string InstallPath { get; set; }

        public string DisplayInstallPath { get; set; }

        public Storage.VolumeName InstallVolume { get; set; }
    }
}
