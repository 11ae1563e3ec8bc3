using System.Net;

namespace Replay.Common.Contracts.NetworkScanner
{
    /// <summary>
    /// A computer found on the local network.
    /// </summary>
    public class ComputerInfo
    {
        public IPAddress IpAddress { get; set; }

        public string HostName { get; set; }

        public OsType OsType { get; set; }

        public ServerOptions ServerOptions { get; set; }

        public HypervisorType HypervisorType { get; set; }
    }
}
