// Stands in for Microsoft.WindowsAzure.Management.Storage (the classic Azure Service Management
// SDK, Hyak generation), which no registry serves.
using System.Collections.Generic;

namespace Microsoft.WindowsAzure.Management.Storage.Models
{
    public class StorageAccount
    {
        public string Name { get; set; }

        public StorageServiceProperties Properties { get; set; }

        public IDictionary<string, string> ExtendedProperties { get; set; } = new Dictionary<string, string>();
    }
}
