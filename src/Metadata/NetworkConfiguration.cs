using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;

namespace Replay.Common.Implementation.Metadata
{
    /// <summary>
    /// The machine's own network addresses.
    /// </summary>
    internal static class NetworkConfiguration
    {
        /// <summary>
        /// The unicast addresses of every network interface that is up, loopback left out; IPv4
        /// and IPv6 alike.
        /// </summary>
        public static IEnumerable<System.Net.IPAddress> GetIpAddresses()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(x => x.OperationalStatus == OperationalStatus.Up && x.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(x => x.GetIPProperties().UnicastAddresses)
                .Select(x => x.Address);
        }
    }
}
