/*
 * Where a storage account lives and how it is replicated: location, type and resource group.
 */
namespace Replay.Common.Contracts.Cloud.WindowsAzure
{
    public class StorageAccountProperties
    {
        public string Location { get; set; }

        public StorageAccountType StorageAccountType { get; set; }

        public string ResourceGroup { get; set; }
    }
}
