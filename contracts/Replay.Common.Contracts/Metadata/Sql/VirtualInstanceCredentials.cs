namespace Replay.Common.Contracts.Metadata.Sql
{
    /// <summary>
    /// Credentials of one SQL Server instance on a cluster's virtual server.
    /// </summary>
    public class VirtualInstanceCredentials : InstanceCredentials
    {
        public string VirtualServerName { get; set; }
    }
}
