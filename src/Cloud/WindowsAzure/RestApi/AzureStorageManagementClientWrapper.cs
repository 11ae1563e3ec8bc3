/*
 * Reads storage account data through the classic storage management SDK: account names, an
 * account's primary key, and its location, redundancy type and resource group. Each method creates
 * and disposes a StorageManagementClient from the shared certificate credentials. Every SDK
 * CloudException is logged with the original exception and replaced by a
 * WindowsAzureCloudException that carries only the localized error message, so callers see one
 * exception type for all SDK failures.
 */
using Hyak.Common;
using Microsoft.Azure;
using Microsoft.WindowsAzure.Management.Storage;
using Microsoft.WindowsAzure.Management.Storage.Models;
using Replay.Common.Contracts;
using Replay.Common.Contracts.Cloud.WindowsAzure;
using Replay.Common.Contracts.Cloud.WindowsAzure.RestApi;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Localization.Base.Contracts;
using Replay.Logging;
using System.Security.Cryptography.X509Certificates;

namespace Replay.Common.Implementation.Cloud.WindowsAzure.RestApi
{
    public sealed class AzureStorageManagementClientWrapper : IAzureStorageManagementClientWrapper
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Extended-property key holding the account's resource group; it has the same name the
        /// compute wrapper uses for cloud services.
        /// </summary>
        private const string ResourceGroup = "ResourceGroup";

        private readonly CertificateCloudCredentials _certificateCloudCredentials;

        public AzureStorageManagementClientWrapper(string subscriptionId, X509Certificate2 certificate)
        {
            _certificateCloudCredentials = new CertificateCloudCredentials(subscriptionId, certificate);
        }

        public StringCollection GetAvailableStorageAccounts()
        {
            StringCollection result = new StringCollection();

            using (StorageManagementClient client = new StorageManagementClient(_certificateCloudCredentials))
            {
                StorageAccountListResponse response;
                try
                {
                    response = client.StorageAccounts.List();
                }
                catch (CloudException e)
                {
                    _logger.ErrorException(e, "Failed to list storage accounts");
                    // The new exception keeps only e.Error.Message and not the original exception,
                    // so the stack and error code survive only in the log entry.
                    throw new WindowsAzureCloudException(SafeFormatter.Format(CloudLocalization.Culture, CloudLocalization.WindowsAzureErrorDetails, e.Error.Message));
                }

                foreach (StorageAccount storageAccount in response.StorageAccounts)
                {
                    result.Add(storageAccount.Name);
                }
            }

            return result;
        }

        public string GetStorageAccountPrimaryKey(string storageAccountName)
        {
            using (StorageManagementClient client = new StorageManagementClient(_certificateCloudCredentials))
            {
                try
                {
                    // Only the primary key is returned; the secondary key in the same response is
                    // dropped.
                    return client.StorageAccounts.GetKeys(storageAccountName).PrimaryKey;
                }
                catch (CloudException e)
                {
                    _logger.ErrorException(e, "Failed to get storage account keys");
                    throw new WindowsAzureCloudException(SafeFormatter.Format(CloudLocalization.Culture, CloudLocalization.WindowsAzureErrorDetails, e.Error.Message));
                }
            }
        }

        public StorageAccountProperties GetAzureStorageAccountProperties(string storageAccountName)
        {
            using (StorageManagementClient client = new StorageManagementClient(_certificateCloudCredentials))
            {
                StorageAccount storageAccountProperties;
                try
                {
                    storageAccountProperties = client.StorageAccounts.Get(storageAccountName).StorageAccount;
                }
                catch (CloudException e)
                {
                    _logger.ErrorException(e, "Failed to get storage account");
                    throw new WindowsAzureCloudException(SafeFormatter.Format(CloudLocalization.Culture, CloudLocalization.WindowsAzureErrorDetails, e.Error.Message));
                }

                StorageAccountProperties result = new StorageAccountProperties
                {
                    Location = storageAccountProperties.Properties.Location,
                    StorageAccountType = ParseAccountType(storageAccountProperties.Properties.AccountType),
                    ResourceGroup = storageAccountProperties.ExtendedProperties[ResourceGroup]
                };

                return result;
            }
        }

        /// <summary>
        /// Maps the SDK's account type strings by exact, case-sensitive match; for example
        /// "Standard_GRS" becomes StandardGeoRedundant, while "standard_grs", null or any unlisted
        /// type becomes None.
        /// </summary>
        private static StorageAccountType ParseAccountType(string accountTypeValue)
        {
            switch (accountTypeValue)
            {
                case "Standard_LRS":
                    return StorageAccountType.StandardLocallyRedundant;
                case "Standard_GRS":
                    return StorageAccountType.StandardGeoRedundant;
                case "Standard_RAGRS":
                    return StorageAccountType.StandardReadAccessGeoRedundant;
                case "Standard_ZRS":
                    return StorageAccountType.StandardZoneRedundant;
                case "Premium_LRS":
                    return StorageAccountType.PremiumLocallyRedundant;
                default:
                    return StorageAccountType.None;
            }
        }
    }
}
