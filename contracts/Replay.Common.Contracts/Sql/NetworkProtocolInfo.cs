namespace Replay.Common.Contracts.Sql
{
    /// <summary>
    /// An enabled SQL Server network protocol and the server name resolved for connecting with it.
    /// </summary>
    public class NetworkProtocolInfo
    {
        public string ProtocolName { get; set; }

        public string ServerNameForConnect { get; set; }
    }
}
