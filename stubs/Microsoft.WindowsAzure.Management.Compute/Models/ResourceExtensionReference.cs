// Stands in for Microsoft.WindowsAzure.Management.Compute (the classic Azure Service Management
// SDK, Hyak generation), which no registry serves.
using System.Collections.Generic;

namespace Microsoft.WindowsAzure.Management.Compute.Models
{
    public class ResourceExtensionReference
    {
        public string ReferenceName { get; set; }

        public string Publisher { get; set; }

        public string Name { get; set; }

        public string Version { get; set; }

        public string State { get; set; }

        public IList<ResourceExtensionParameterValue> ResourceExtensionParameterValues { get; set; } = new List<ResourceExtensionParameterValue>();
    }
}
