// Stands in for Microsoft.WindowsAzure.Management.Storage (the classic Azure Service Management
// SDK, Hyak generation), which no registry serves. The SDK names this type StorageAccountProperties;
// here it is named otherwise so as not to clash with the product's contract of that name.

namespace Microsoft.WindowsAzure.Management.Storage.Models
{
    public class StorageServiceProperties
    {
        public string Location { get; set; }

        public string AccountType { get; set; }
    }
}
