// Stands in for Microsoft.WindowsAzure.Management.Storage (the classic Azure Service Management
// SDK, Hyak generation), which no registry serves.
using System.Linq;
using Microsoft.Azure;
using Microsoft.WindowsAzure.Management.Storage.Models;

namespace Microsoft.WindowsAzure.Management.Storage
{
    public class StorageAccountOperations
    {
        private readonly CertificateCloudCredentials _credentials;

        internal StorageAccountOperations(CertificateCloudCredentials credentials)
        {
            _credentials = credentials;
        }

        public StorageAccountListResponse List()
        {
            return new StorageAccountListResponse { StorageAccounts = SubscriptionInventory.For(_credentials).StorageAccounts.ToList() };
        }

        public StorageAccountGetResponse Get(string accountName)
        {
            var accounts = SubscriptionInventory.For(_credentials).StorageAccounts;
            return new StorageAccountGetResponse { StorageAccount = SubscriptionInventory.Find(accounts, a => a.Name == accountName, "The storage account " + accountName) };
        }

        public StorageAccountGetKeysResponse GetKeys(string accountName)
        {
            var inventory = SubscriptionInventory.For(_credentials);
            string key;
            if (!inventory.StorageAccountKeys.TryGetValue(accountName, out key))
            {
                throw SubscriptionInventory.NotFound("The storage account " + accountName);
            }

            // The SDK returns both keys of the account; this stub fills only PrimaryKey and leaves
            // SecondaryKey null.
            return new StorageAccountGetKeysResponse { PrimaryKey = key };
        }
    }
}
