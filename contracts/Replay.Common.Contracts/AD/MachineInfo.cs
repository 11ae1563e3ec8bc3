namespace Replay.Common.Contracts.AD
{
    /// <summary>
    /// A machine found in a domain: its host name and, once resolved, its address.
    /// </summary>
    public class MachineInfo
    {
        public string HostName { get; set; }

        public string Address { get; set; }

        /// <summary>
        /// Whether the computer object is a failover cluster's virtual server (a network name).
        /// </summary>
        public bool IsClusterVirtualServer { get; set; }
    }
}
