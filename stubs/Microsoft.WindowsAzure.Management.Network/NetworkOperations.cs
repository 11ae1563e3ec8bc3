// Stands in for Microsoft.WindowsAzure.Management.Network (the classic Azure Service Management
// SDK, Hyak generation), which no registry serves.
using System.Linq;
using Microsoft.Azure;
using Microsoft.WindowsAzure.Management.Network.Models;

namespace Microsoft.WindowsAzure.Management.Network
{
    public class NetworkOperations
    {
        private readonly CertificateCloudCredentials _credentials;

        internal NetworkOperations(CertificateCloudCredentials credentials)
        {
            _credentials = credentials;
        }

        public NetworkListResponse List()
        {
            var names = SubscriptionInventory.For(_credentials).VirtualNetworks;
            return new NetworkListResponse { VirtualNetworkSites = names.Select(n => new NetworkListResponse.VirtualNetworkSite { Name = n }).ToList() };
        }
    }
}
