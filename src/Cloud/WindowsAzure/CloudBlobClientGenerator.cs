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

        public static CloudBlobClient Create(string protocol, string accountName, string accountKey)
        {
            // Invariant culture keeps the connection string independent of the current culture.
            return CloudStorageAccount.Parse(string.Format(CultureInfo.InvariantCulture, ConnectionStringTemplate, protocol, accountName, accountKey)).CreateCloudBlobClient();
        }
    }
}
