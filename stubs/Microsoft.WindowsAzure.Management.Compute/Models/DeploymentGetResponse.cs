// Stands in for Microsoft.WindowsAzure.Management.Compute (the classic Azure Service Management
// SDK, Hyak generation), which no registry serves.
using System.Collections.Generic;

namespace Microsoft.WindowsAzure.Management.Compute.Models
{
    public class DeploymentGetResponse
    {
        public string Name { get; set; }

        public DeploymentSlot DeploymentSlot { get; set; }

        public string Status { get; set; }

        public bool? Locked { get; set; }

        public string VirtualNetworkName { get; set; }

        public IList<Role> Roles { get; set; } = new List<Role>();
    }
}
