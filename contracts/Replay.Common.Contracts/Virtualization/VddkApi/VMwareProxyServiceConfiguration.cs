using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Virtualization.VddkApi
{
    /// <summary>
    /// The "VMProxy" setting: how long the VMware proxy process may take to start and to stop, the
    /// client's timeouts and the host its service listens on.
    /// </summary>
    [DataContract]
    public class VMwareProxyServiceConfiguration
    {
        public VMwareProxyServiceConfiguration()
        {
            StartTimeout = TimeSpan.FromMinutes(2);
            StopTimeout = TimeSpan.FromMinutes(1);
            ConnectionTimeout = TimeSpan.FromMinutes(5);
            ReadWriteTimeout = TimeSpan.FromMinutes(5);
            HostAddress = "localhost";
        }

        [DataMember]
        public TimeSpan StartTimeout { get; set; }

        [DataMember]
        public TimeSpan StopTimeout { get; set; }

        [DataMember]
        public TimeSpan ConnectionTimeout { get; set; }

        [DataMember]
        public TimeSpan ReadWriteTimeout { get; set; }

        [DataMember]
        public string HostAddress { get; set; }

        /// <summary>The address of the proxy's service on the port it reported.</summary>
        public static Uri GetServiceAddress(int port, string hostAddress)
        {
            return new UriBuilder(Uri.UriSchemeHttps, hostAddress, port).Uri;
        }
    }
}
