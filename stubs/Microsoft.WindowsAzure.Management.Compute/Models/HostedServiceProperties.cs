// Stands in for Microsoft.WindowsAzure.Management.Compute (the classic Azure Service Management
// SDK, Hyak generation), which no registry serves.
using System.Collections.Generic;

namespace Microsoft.WindowsAzure.Management.Compute.Models
{
    public class HostedServiceProperties
    {
        public string Location { get; set; }

        public IDictionary<string, string> ExtendedProperties { get; set; } = new Dictionary<string, string>();
    }
}
