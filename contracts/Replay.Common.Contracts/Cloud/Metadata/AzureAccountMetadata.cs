namespace Replay.Common.Contracts.Cloud.Metadata
{
    /// <summary>
    /// A storage account that is premium offers no archive.
    /// </summary>
    public class AzureAccountMetadata : AccountMetadata
    {
        public bool IsPremiumStorageAccount { get; set; }
    }
}
