/*
 * Operations on classic cloud services: reading a deployment by name or slot, creating a virtual
 * machine deployment or adding a role to an existing one, listing services and their virtual
 * machines, and checking, creating and locating services.
 */
using System.Collections.Generic;
using Replay.Common.Contracts.Cloud.WindowsAzure;
using Replay.Common.Contracts.Cloud.WindowsAzure.RestApi.VirtualMachineManagement;

namespace Replay.Common.Contracts.Cloud.WindowsAzure.RestApi
{
    /// <summary>
    /// Classic (Service Management) cloud services, their deployments and virtual machine roles.
    /// </summary>
    public interface IAzureComputeManagementClientWrapper
    {
        WindowsAzureDeploymentMetadata GetDeploymentByName(string cloudServiceName, string deploymentName);

        WindowsAzureDeploymentMetadata GetDeploymentBySlot(string cloudServiceName, string deploymentSlot);

        void CreateVirtualMachineDeployment(string cloudServiceName, VirtualMachineDeployment deployment);

        /// <summary>
        /// Adds machines to the deployment named by deploymentName instead of creating a new
        /// deployment.
        /// </summary>
        void AddVirtualMachineRole(string cloudServiceName, string deploymentName, VirtualMachineRole role);

        /// <summary>
        /// Narrows the services by resource group and location; each result carries the sizes it
        /// accepts.
        /// </summary>
        WindowsAzureCloudServiceMetadataCollection ListCloudServices(string storageAccountResourceGroup, string resourceLocation);

        WindowsAzureVirtualMachineRoleMetadataCollection ListVirtualMachines(string cloudServiceName);

        IList<string> GetCompatibleRoleSizesForCloudService(string cloudServiceName);

        void CreateLinkedCloudService(string cloudServiceName, AzureResourceProperties properties);

        AzureResourceProperties GetCloudServiceProperties(string cloudServiceName);

        bool IsCloudServiceNameAvailable(string cloudServiceName);

        /// <summary>
        /// Returns the name of the service that holds the named machine, searching within the given
        /// resource group.
        /// </summary>
        string GetCloudServiceContainingVM(string virtualMachineName, string resourceGroup);
    }
}
