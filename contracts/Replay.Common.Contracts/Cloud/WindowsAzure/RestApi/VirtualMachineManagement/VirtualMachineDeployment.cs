/*
 * A deployment created in one call with all its machines: name and label, reserved address,
 * virtual network, internal load balancers, DNS servers and the configuration of each machine.
 */
using System.Collections.Generic;
using Replay.Common.Contracts.Cloud.WindowsAzure.RestApi.VirtualMachineManagement.Roles;

namespace Replay.Common.Contracts.Cloud.WindowsAzure.RestApi.VirtualMachineManagement
{
    /// <summary>
    /// A new deployment of a cloud service with its virtual machines.
    /// </summary>
    public class VirtualMachineDeployment
    {
        public string DeploymentName { get; set; }

        public string DeploymentLabel { get; set; }

        public string ReservedIpName { get; set; }

        public string VirtualNetworkName { get; set; }

        public IList<LoadBalancer> LoadBalancersConfigurations { get; set; }

        public IList<DnsServer> DnsConfigurations { get; set; }

        public IList<VirtualMachineRoleConfiguration> VirtualMachinesConfigurations { get; set; }
    }
}
