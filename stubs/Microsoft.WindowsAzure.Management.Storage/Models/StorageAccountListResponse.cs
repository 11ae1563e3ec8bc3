// Stands in for Microsoft.WindowsAzure.Management.Storage (the classic Azure Service Management
// SDK, Hyak generation), which no registry serves.
using System.Collections.Generic;

namespace Microsoft.WindowsAzure.Management.Storage.Models
{
    public class StorageAccountListResponse
    {
        public IList<StorageAccount> StorageAccounts { get; set; } = new List<StorageAccount>();
    }
}
