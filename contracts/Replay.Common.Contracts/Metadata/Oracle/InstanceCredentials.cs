namespace Replay.Common.Contracts.Metadata.Oracle
{
    /// <summary>
    /// How to reach and log on to one Oracle instance.
    /// </summary>
    public class InstanceCredentials : BaseCredentials
    {
        public string HostName { get; set; }

        public string InstanceSid { get; set; }

        public string InstanceServiceName { get; set; }

        public string TnsNetworkAlias { get; set; }

        public int Port { get; set; }

        public bool UseWindowsAuthentication { get; set; }
    }
}
