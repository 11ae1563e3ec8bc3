namespace Replay.Common.Contracts.Metadata.Sql
{
    /// <summary>
    /// Credentials of one SQL Server instance on a cluster's virtual server.
    /// </summary>
    public class VirtualInstanceCredentials : BaseCredentials
    {
        public string InstanceName { get; set; }

        public string VirtualServerName { get; set; }

        public bool UseWindowsAuthentication { get; set; }
    }
}
