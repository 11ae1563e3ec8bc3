// Stands in for Microsoft.WindowsAzure.Management.Compute (the classic Azure Service Management
// SDK, Hyak generation), which no registry serves.
using System.Collections.Generic;

namespace Microsoft.WindowsAzure.Management.Compute.Models
{
    public class VirtualMachineCreateDeploymentParameters
    {
        public string Name { get; set; }

        public string Label { get; set; }

        public DeploymentSlot DeploymentSlot { get; set; }

        public string ReservedIPName { get; set; }

        public string VirtualNetworkName { get; set; }

        public IList<LoadBalancer> LoadBalancers { get; set; } = new List<LoadBalancer>();

        public DnsSettings DnsSettings { get; set; }

        public IList<Role> Roles { get; set; } = new List<Role>();
    }
}
