// Stands in for Microsoft.WindowsAzure.Management.Network (the classic Azure Service Management
// SDK, Hyak generation), which no registry serves.
using System;
using Microsoft.Azure;

namespace Microsoft.WindowsAzure.Management.Network
{
    /// <summary>
    /// The subscription's virtual networks, from its <see cref="SubscriptionInventory"/>.
    /// </summary>
    public class NetworkManagementClient : IDisposable
    {
        public NetworkManagementClient(CertificateCloudCredentials credentials)
        {
            Networks = new NetworkOperations(credentials);
        }

        public NetworkOperations Networks { get; }

        public void Dispose()
        {
        }
    }
}
