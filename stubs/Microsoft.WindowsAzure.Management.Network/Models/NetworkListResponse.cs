// Stands in for Microsoft.WindowsAzure.Management.Network (the classic Azure Service Management
// SDK, Hyak generation), which no registry serves.
using System.Collections.Generic;

namespace Microsoft.WindowsAzure.Management.Network.Models
{
    public class NetworkListResponse
    {
        public IList<VirtualNetworkSite> VirtualNetworkSites { get; set; } = new List<VirtualNetworkSite>();

        public class VirtualNetworkSite
        {
            public string Name { get; set; }
        }
    }
}
