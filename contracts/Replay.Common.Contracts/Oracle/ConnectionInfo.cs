namespace Replay.Common.Contracts.Oracle
{
    /// <summary>
    /// Where and how to connect to one Oracle instance.
    /// </summary>
    public class ConnectionInfo
    {
        public string HostName { get; set; }

        public int Port { get; set; }

        public string InstanceSid { get; set; }

        public string InstanceServiceName { get; set; }

        public string TnsNetworkAlias { get; set; }

        public bool UseWindowsAuthentication { get; set; }

        public string UserName { get; set; }

        public string Password { get; set; }
    }
}
