/*
 * Lists a subscription's storage accounts and reads one account's primary key or its properties.
 */
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Cloud.WindowsAzure;

namespace Replay.Common.Contracts.Cloud.WindowsAzure.RestApi
{
    /// <summary>
    /// Classic (Service Management) storage accounts of a subscription.
    /// </summary>
    public interface IAzureStorageManagementClientWrapper
    {
        StringCollection GetAvailableStorageAccounts();

        string GetStorageAccountPrimaryKey(string storageAccountName);

        /// <summary>
        /// One call yields the account's location, type and resource group.
        /// </summary>
        StorageAccountProperties GetAzureStorageAccountProperties(string storageAccountName);
    }
}
