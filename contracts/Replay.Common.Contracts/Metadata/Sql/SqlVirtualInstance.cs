namespace Replay.Common.Contracts.Metadata.Sql
{
    /// <summary>
    /// A clustered SQL Server instance: its local instance name and the virtual server it runs on.
    /// </summary>
    public class SqlVirtualInstance
    {
        public string LocalInstanceName { get; set; }

        public string VirtualServerName { get; set; }
    }
}
