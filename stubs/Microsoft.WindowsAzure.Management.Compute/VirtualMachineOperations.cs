// Stands in for Microsoft.WindowsAzure.Management.Compute (the classic Azure Service Management
// SDK, Hyak generation), which no registry serves.
using System.Collections.Generic;
using System.Linq;
using Microsoft.Azure;
using Microsoft.WindowsAzure.Management.Compute.Models;

namespace Microsoft.WindowsAzure.Management.Compute
{
    /// <summary>
    /// The SDK's operations send requests to the Service Management API and return an
    /// OperationStatusResponse; these change the in-memory SubscriptionInventory and return
    /// nothing.
    /// </summary>
    public class VirtualMachineOperations
    {
        private readonly CertificateCloudCredentials _credentials;

        internal VirtualMachineOperations(CertificateCloudCredentials credentials)
        {
            _credentials = credentials;
        }

        /// <summary>
        /// A cloud service holds one deployment per slot; the new one is running.
        /// </summary>
        public void CreateDeployment(string serviceName, VirtualMachineCreateDeploymentParameters parameters)
        {
            var deployments = SubscriptionInventory.For(_credentials).DeploymentsOf(serviceName);
            if (deployments.Any(d => d.DeploymentSlot == parameters.DeploymentSlot || d.Name == parameters.Name))
            {
                throw SubscriptionInventory.Conflict("A " + parameters.DeploymentSlot + " deployment of " + serviceName);
            }

            deployments.Add(new DeploymentGetResponse
            {
                Name = parameters.Name,
                DeploymentSlot = parameters.DeploymentSlot,
                Status = "Running",
                Locked = false,
                VirtualNetworkName = parameters.VirtualNetworkName,
                Roles = new List<Role>(parameters.Roles ?? new List<Role>())
            });
        }

        public void Create(string serviceName, string deploymentName, VirtualMachineCreateParameters parameters)
        {
            var deployments = SubscriptionInventory.For(_credentials).DeploymentsOf(serviceName);
            var deployment = SubscriptionInventory.Find(deployments, d => d.Name == deploymentName, "The deployment " + deploymentName);
            if (deployment.Roles.Any(r => r.RoleName == parameters.RoleName))
            {
                throw SubscriptionInventory.Conflict("The role " + parameters.RoleName);
            }

            // The SDK serializes the parameters into its request, but this stub stores the
            // caller's own lists and disk objects, so changing them afterward changes the stored
            // role.
            deployment.Roles.Add(new Role
            {
                RoleName = parameters.RoleName,
                RoleType = "PersistentVMRole",
                RoleSize = parameters.RoleSize,
                AvailabilitySetName = parameters.AvailabilitySetName,
                ProvisionGuestAgent = parameters.ProvisionGuestAgent,
                ConfigurationSets = parameters.ConfigurationSets ?? new List<ConfigurationSet>(),
                ResourceExtensionReferences = parameters.ResourceExtensionReferences,
                VMImageName = parameters.VMImageName,
                VMImageInput = parameters.VMImageInput,
                MediaLocation = parameters.MediaLocation,
                OSVirtualHardDisk = parameters.OSVirtualHardDisk,
                DataVirtualHardDisks = parameters.DataVirtualHardDisks
            });
        }
    }
}
