// Stands in for Microsoft.WindowsAzure.Management.Storage (the classic Azure Service Management
// SDK, Hyak generation), which no registry serves.

namespace Microsoft.WindowsAzure.Management.Storage.Models
{
    public class StorageAccountGetResponse
    {
        public StorageAccount StorageAccount { get; set; }
    }
}
