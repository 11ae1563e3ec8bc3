/*
 * Builds VirtualMachineCreateDeploymentParameters from a deployment contract. The deployment
 * always targets the production slot, and the label and name are copied as given. Optional strings
 * are set only when non-empty. Each non-empty collection (load balancers, DNS servers, virtual
 * machines) is converted per element through ToLoadBalancer, ToDnsServer and ToRole, keeping input
 * order.
 */
namespace Replay.Common.Implementation.Cloud.WindowsAzure.RestApi.Converters.VirtualMachineManagement
{
    using System.Linq;
    using Microsoft.WindowsAzure.Management.Compute.Models;
    using Replay.Common.Implementation.Cloud.WindowsAzure.RestApi.Converters.VirtualMachineManagement.Roles;
    using VirtualMachineCreateDeploymentParametersContract = Replay.Common.Contracts.Cloud.WindowsAzure.RestApi.VirtualMachineManagement.VirtualMachineDeployment;

    public static class VirtualMachineDeploymentConverter
    {
        public static VirtualMachineCreateDeploymentParameters ToVirtualMachineCreateDeploymentParameters(this VirtualMachineCreateDeploymentParametersContract request)
        {
            // Label and Name are copied without checks, so null values pass through unchanged. The
            // slot is Production whatever the request holds.
            var parameters = new VirtualMachineCreateDeploymentParameters
            {
                DeploymentSlot = DeploymentSlot.Production,
                Label = request.DeploymentLabel,
                Name = request.DeploymentName
            };

            if (!string.IsNullOrEmpty(request.ReservedIpName))
            {
                parameters.ReservedIPName = request.ReservedIpName;
            }

            if (!string.IsNullOrEmpty(request.VirtualNetworkName))
            {
                parameters.VirtualNetworkName = request.VirtualNetworkName;
            }

            if (request.LoadBalancersConfigurations != null && request.LoadBalancersConfigurations.Any())
            {
                parameters.LoadBalancers = request.LoadBalancersConfigurations
                    .Select(lb => lb.ToLoadBalancer())
                    .ToList();
            }

            // DnsSettings is created only when at least one DNS configuration exists. An empty
            // list therefore leaves DnsSettings unset instead of producing a settings object with
            // no servers.
            if (request.DnsConfigurations != null && request.DnsConfigurations.Any())
            {
                parameters.DnsSettings = new DnsSettings
                {
                    DnsServers = request.DnsConfigurations
                        .Select(dns => dns.ToDnsServer())
                        .ToList()
                };
            }

            // Each virtual machine configuration becomes one Role of the deployment, in the same
            // order as the input.
            if (request.VirtualMachinesConfigurations != null && request.VirtualMachinesConfigurations.Any())
            {
                parameters.Roles = request.VirtualMachinesConfigurations
                    .Select(vm => vm.ToRole())
                    .ToList();
            }

            return parameters;
        }
    }
}
