// Stands in for Microsoft.WindowsAzure.Management.Compute (the classic Azure Service Management
// SDK, Hyak generation), which no registry serves.
using System.Collections.Generic;

namespace Microsoft.WindowsAzure.Management.Compute.Models
{
    public class ComputeCapabilities
    {
        public IList<string> VirtualMachinesRoleSizes { get; set; } = new List<string>();
    }
}
