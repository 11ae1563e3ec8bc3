using System.Globalization;
using Microsoft.WindowsAzure.Storage;
using Microsoft.WindowsAzure.Storage.Blob;

namespace Replay.Common.Implementation.Cloud.WindowsAzure
{
    public static class CloudBlobClientGenerator
    {
        /// <summary>
        /// Values are inserted as given, with no escaping of separators.
        /// </summary>
        private const string ConnectionStringTemplate = "DefaultEndpointsProtocol={0};AccountName={1};AccountKey={2};";

        /// <summary>
        /// A blob endpoint, when given, takes the place of the account's public one
        /// (https://account.blob.core.windows.net), e.g. a local emulator's path-style URL.
        /// </summary>
        public static CloudBlobClient Create(string protocol, string accountName, string accountKey, string blobEndpoint = null)
        {
            // Invariant culture keeps the connection string independent of the current culture.
            return CloudStorageAccount.Parse(string.Format(CultureInfo.InvariantCulture, ConnectionStringTemplate, protocol, accountName, accountKey) + (string.IsNullOrEmpty(blobEndpoint) ? string.Empty : "BlobEndpoint=" + blobEndpoint + ";")).CreateCloudBlobClient();
        }
    }
}
