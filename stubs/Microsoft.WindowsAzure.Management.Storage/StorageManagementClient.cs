// Stands in for Microsoft.WindowsAzure.Management.Storage (the classic Azure Service Management
// SDK, Hyak generation), which no registry serves.
using System;
using Microsoft.Azure;

namespace Microsoft.WindowsAzure.Management.Storage
{
    /// <summary>
    /// Storage accounts and their keys, over the subscription's <see cref="SubscriptionInventory"/>.
    /// </summary>
    public class StorageManagementClient : IDisposable
    {
        public StorageManagementClient(CertificateCloudCredentials credentials)
        {
            StorageAccounts = new StorageAccountOperations(credentials);
        }

        public StorageAccountOperations StorageAccounts { get; }

        public void Dispose()
        {
        }
    }
}
