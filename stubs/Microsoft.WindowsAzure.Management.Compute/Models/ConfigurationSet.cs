// Stands in for Microsoft.WindowsAzure.Management.Compute (the classic Azure Service Management
// SDK, Hyak generation), which no registry serves.
using System.Collections.Generic;

namespace Microsoft.WindowsAzure.Management.Compute.Models
{
    public class ConfigurationSet
    {
        public string ConfigurationSetType { get; set; }

        public IList<InputEndpoint> InputEndpoints { get; set; } = new List<InputEndpoint>();

        public IList<string> SubnetNames { get; set; } = new List<string>();

        public string StaticVirtualNetworkIPAddress { get; set; }

        public IList<PublicIP> PublicIPs { get; set; } = new List<PublicIP>();

        public class PublicIP
        {
            public string Name { get; set; }

            public int? IdleTimeoutInMinutes { get; set; }
        }
    }
}
