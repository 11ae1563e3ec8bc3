/*
 * Lists the names of the subscription's virtual networks through the classic network management
 * SDK, with a client created per call from the stored certificate credentials.
 */
using Microsoft.Azure;
using Microsoft.WindowsAzure.Management.Network;
using Replay.Common.Contracts;
using Replay.Common.Contracts.Cloud.WindowsAzure;
using Replay.Common.Contracts.Cloud.WindowsAzure.RestApi;
using Replay.Common.Contracts.CollectionDataContracts;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace Replay.Common.Implementation.Cloud.WindowsAzure.RestApi
{
    public sealed class AzureNetworkManagementClientWrapper : IAzureNetworkManagementClientWrapper
    {
        private readonly CertificateCloudCredentials _certificateCloudCredentials;

        public AzureNetworkManagementClientWrapper(string subscriptionId, X509Certificate2 certificate)
        {
            _certificateCloudCredentials = new CertificateCloudCredentials(subscriptionId, certificate);
        }

        public StringCollection ListAvailableVirtualNetworks()
        {
            try
            {
                using (NetworkManagementClient client = new NetworkManagementClient(_certificateCloudCredentials))
                {
                    return new StringCollection(client.Networks.List().VirtualNetworkSites.Select(vns => vns.Name).ToList());
                }
            }
            catch (Hyak.Common.CloudException)
            {
                // Any CloudException yields an empty collection, so callers cannot tell a failed
                // request from a subscription with no virtual networks.
                return new StringCollection();
            }
        }
    }
}
