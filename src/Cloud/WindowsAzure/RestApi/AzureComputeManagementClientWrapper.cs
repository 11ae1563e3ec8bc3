/*
 * Wraps the classic Azure compute management SDK to read and create cloud services, deployments
 * and virtual machine roles under one subscription certificate. Every public method opens its own
 * ComputeManagementClient from the shared credentials and disposes it before returning, so the
 * wrapper holds no other state. Several lookups send SDK CloudExceptions through
 * HandleCloudException, where a ResourceNotFound code becomes a null, empty or false result and
 * any other code is rethrown as WindowsAzureRequestExecutionFailedException. Cloud services are
 * tied to a resource group and location through extended properties that CreateLinkedCloudService
 * writes and that the listing and property lookups read back.
 */
using Hyak.Common;
using Microsoft.Azure;
using Microsoft.WindowsAzure.Management.Compute;
using Microsoft.WindowsAzure.Management.Compute.Models;
using Replay.Common.Contracts;
using Replay.Common.Contracts.Cloud.WindowsAzure;
using Replay.Common.Contracts.Cloud.WindowsAzure.RestApi;
using Replay.Common.Contracts.Cloud.WindowsAzure.RestApi.CloudServiceManagement;
using Replay.Common.Contracts.Cloud.WindowsAzure.RestApi.Errors;
using Replay.Common.Contracts.Cloud.WindowsAzure.RestApi.VirtualMachineManagement;
using Replay.Common.Contracts.CollectionAlgorithms;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Implementation.Cloud.WindowsAzure.RestApi.Converters.VirtualMachineManagement;
using Replay.Localization.Base.Contracts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;

namespace Replay.Common.Implementation.Cloud.WindowsAzure.RestApi
{
    public sealed class AzureComputeManagementClientWrapper : IAzureComputeManagementClientWrapper
    {
        /// <summary>
        /// Extended-property keys that link a classic cloud service to a resource group and
        /// location; CreateLinkedCloudService writes both, while the lookups here read only
        /// ResourceGroupKey and take location from the service's own Location property.
        /// </summary>
        private const string ResourceGroupKey = "ResourceGroup";
        private const string ResourceLocationKey = "ResourceLocation";
        /// <summary>
        /// Built once in the constructor and shared by every client this wrapper opens; each call
        /// creates a fresh client from it.
        /// </summary>
        private readonly CertificateCloudCredentials _certificateCloudCredentials;

        public AzureComputeManagementClientWrapper(string subscriptionId, X509Certificate2 certificate)
        {
            _certificateCloudCredentials = new CertificateCloudCredentials(subscriptionId, certificate);
        }

        /// <summary>
        /// Looks a deployment up by name and returns null when the service reports
        /// ResourceNotFound; IsLocked is false when Locked is unset.
        /// </summary>
        public WindowsAzureDeploymentMetadata GetDeploymentByName(string cloudServiceName, string deploymentName)
        {
            DeploymentGetResponse deployment = GetDeploymentInternal(cloudServiceName, deploymentName);
            return deployment != null ? new WindowsAzureDeploymentMetadata
            {
                IsLocked = deployment.Locked ?? false,
                Name = deployment.Name,
                Slot = deployment.DeploymentSlot.ToString(),
                Status = deployment.Status,
                VirtualNetwork = deployment.VirtualNetworkName
            } : null;
        }

        /// <summary>
        /// Same mapping as GetDeploymentByName but chosen by slot; the slot string is parsed
        /// ignoring case, and an unparseable value such as "foo" falls back to the production slot
        /// instead of failing.
        /// </summary>
        public WindowsAzureDeploymentMetadata GetDeploymentBySlot(string cloudServiceName, string deploymentSlot)
        {
            DeploymentGetResponse deployment = GetDeploymentInternal(cloudServiceName, ParseDeploymentSlot(deploymentSlot));
            return deployment != null ? new WindowsAzureDeploymentMetadata
            {
                IsLocked = deployment.Locked ?? false,
                Name = deployment.Name,
                Slot = deployment.DeploymentSlot.ToString(),
                Status = deployment.Status,
                VirtualNetwork = deployment.VirtualNetworkName
            } : null;
        }

        /// <summary>
        /// Creates a new VM deployment in the cloud service from the converted contract;
        /// CloudExceptions are not caught here and reach the caller unwrapped.
        /// </summary>
        public void CreateVirtualMachineDeployment(string cloudServiceName, VirtualMachineDeployment deployment)
        {
            using (ComputeManagementClient client = new ComputeManagementClient(_certificateCloudCredentials))
            {
                client.VirtualMachines.CreateDeployment(
                    cloudServiceName,
                    VirtualMachineDeploymentConverter.ToVirtualMachineCreateDeploymentParameters(deployment));
            }
        }

        /// <summary>
        /// Adds a VM role to the named deployment of the cloud service; as with
        /// CreateVirtualMachineDeployment, SDK errors propagate unwrapped.
        /// </summary>
        public void AddVirtualMachineRole(string cloudServiceName, string deploymentName, VirtualMachineRole role)
        {
            using (ComputeManagementClient client = new ComputeManagementClient(_certificateCloudCredentials))
            {
                client.VirtualMachines.Create(
                    cloudServiceName,
                    deploymentName,
                    VirtualMachineRoleConverter.ToVirtualMachineCreateParameters(role));
            }
        }

        /// <summary>
        /// Returns the cloud services tagged with the given resource group and placed in the given
        /// location, each with the VM sizes it allows.
        /// </summary>
        public WindowsAzureCloudServiceMetadataCollection ListCloudServices(string storageAccountResourceGroup, string resourceLocation)
        {
            WindowsAzureCloudServiceMetadataCollection result = new WindowsAzureCloudServiceMetadataCollection();

            HostedServiceListResponse response;
            try
            {
                using (ComputeManagementClient client = new ComputeManagementClient(_certificateCloudCredentials))
                {
                    response = client.HostedServices.List();
                }
            }
            catch (CloudException e)
            {
                // Every CloudException is wrapped here, not-found included, because listing has no
                // ResourceNotFound fallback.
                throw new WindowsAzureRequestExecutionFailedException(e.Message, e);
            }

            // A service without the ResourceGroup property is compared as null, so it matches only
            // when storageAccountResourceGroup is null too; both comparisons are exact and
            // case-sensitive. Services with no compute capabilities are skipped, which also guards
            // the VirtualMachinesRoleSizes read below.
            foreach (HostedServiceListResponse.HostedService service in
                response.Where(s => (s.Properties.ExtendedProperties.ContainsKey(ResourceGroupKey) ?
                    s.Properties.ExtendedProperties[ResourceGroupKey] : null) == storageAccountResourceGroup &&
                    s.Properties.Location == resourceLocation && s.ComputeCapabilities != null))
            {
                WindowsAzureCloudServiceMetadata cloudService = new WindowsAzureCloudServiceMetadata
                {
                    Name = service.ServiceName,
                    AvailableVirtualMachineSizes = new StringCollection(service.ComputeCapabilities.VirtualMachinesRoleSizes)
                };

                result.Add(cloudService);
            }

            return result;
        }

        /// <summary>
        /// Reads only the production deployment; if it is missing, an empty collection is returned
        /// rather than null.
        /// </summary>
        public WindowsAzureVirtualMachineRoleMetadataCollection ListVirtualMachines(string cloudServiceName)
        {
            DeploymentGetResponse response = GetDeploymentInternal(cloudServiceName, DeploymentSlot.Production);
            WindowsAzureVirtualMachineRoleMetadataCollection virtualMachinesCollection = new WindowsAzureVirtualMachineRoleMetadataCollection();
            if (response == null)
            {
                return virtualMachinesCollection;
            }

            // Roles whose type is not PersistentVMRole, compared ignoring case, are left out.
            foreach (Role role in response.Roles.Where(r => r.RoleType.Equals("PersistentVMRole", StringComparison.OrdinalIgnoreCase)))
            {
                WindowsAzureVirtualMachineRoleMetadata roleMetadata = new WindowsAzureVirtualMachineRoleMetadata
                {
                    CloudServiceName = cloudServiceName,
                    DeploymentName = response.Name,
                    VirtualMachineName = role.RoleName,
                    InputEndpoints = new WindowsAzureVirtualMachineInputEndpointMetadataCollection()
                };

                // SingleOrDefault throws InvalidOperationException if a role has more than one
                // network configuration set; a role with none keeps an empty endpoint list.
                ConfigurationSet networkConfiguration = role.ConfigurationSets
                                                            .SingleOrDefault(c => c.ConfigurationSetType.Equals("NetworkConfiguration",
                                                                StringComparison.OrdinalIgnoreCase));

                if (networkConfiguration != null)
                {
                    // An input endpoint without a port is reported with PublicPort 0.
                    roleMetadata.InputEndpoints.AddRange(networkConfiguration.InputEndpoints.Select(i =>
                        new WindowsAzureVirtualMachineInputEndpointMetadata { EndpointName = i.Name, PublicPort = i.Port ?? 0 }));
                }

                virtualMachinesCollection.Add(roleMetadata);
            }

            return virtualMachinesCollection;
        }

        /// <summary>
        /// Takes the first listed service with exactly this name that has compute capabilities and
        /// returns its role size list as the SDK gives it.
        /// </summary>
        public IList<string> GetCompatibleRoleSizesForCloudService(string cloudServiceName)
        {
            try
            {
                using (ComputeManagementClient client = new ComputeManagementClient(_certificateCloudCredentials))
                {
                    HostedServiceListResponse.HostedService hostedService = client.HostedServices.List().HostedServices
                        .FirstOrDefault(service => service.ComputeCapabilities != null && service.ServiceName == cloudServiceName);

                    if (hostedService != null)
                    {
                        return hostedService.ComputeCapabilities.VirtualMachinesRoleSizes;
                    }

                    // A service that exists but has no compute capabilities is reported as not
                    // found as well.
                    throw new WindowsAzureResourceNotFoundException(SafeFormatter.Format(CloudLocalization.Culture, "Cloud service '{0}' not found", cloudServiceName));
                }
            }
            catch (CloudException e)
            {
                throw new WindowsAzureRequestExecutionFailedException(e.Message, e);
            }
        }

        /// <summary>
        /// Creates a cloud service and records the resource group and location as extended
        /// properties, which is how ListCloudServices, GetCloudServiceProperties and
        /// GetCloudServiceContainingVM later match it to a resource group.
        /// </summary>
        public void CreateLinkedCloudService(string cloudServiceName, AzureResourceProperties properties)
        {
            string location = properties.Location;
            string resourceGroup = properties.ResourceGroup;

            HostedServiceCreateParameters hostedParameters = new HostedServiceCreateParameters
            {
                ServiceName = cloudServiceName,
                Location = location,
                ExtendedProperties = new Dictionary<string, string>
                {
                    { ResourceGroupKey, resourceGroup }, { ResourceLocationKey, location }
                }
            };

            using (ComputeManagementClient client = new ComputeManagementClient(_certificateCloudCredentials))
            {
                client.HostedServices.Create(hostedParameters);
            }
        }

        /// <summary>
        /// ResourceGroup comes back null when the service lacks the ResourceGroup extended
        /// property, for example a service not made by CreateLinkedCloudService.
        /// </summary>
        public AzureResourceProperties GetCloudServiceProperties(string cloudServiceName)
        {
            HostedServiceGetDetailedResponse hostedServiceProperties;

            try
            {
                using (ComputeManagementClient client = new ComputeManagementClient(_certificateCloudCredentials))
                {
                    hostedServiceProperties = client.HostedServices.GetDetailed(cloudServiceName);
                }
            }
            catch (CloudException e)
            {
                HandleCloudException(e);
                // HandleCloudException returns only for ResourceNotFound, so reaching here means
                // the service does not exist.
                return null;
            }

            string resourceGroup = hostedServiceProperties.Properties.ExtendedProperties.ContainsKey(ResourceGroupKey) ?
                hostedServiceProperties.Properties.ExtendedProperties[ResourceGroupKey] : null;

            AzureResourceProperties result = new AzureResourceProperties
            {
                Location = hostedServiceProperties.Properties.Location,
                ResourceGroup = resourceGroup
            };

            return result;
        }

        /// <summary>
        /// Asks the service whether the name can still be taken; failures are not caught.
        /// </summary>
        public bool IsCloudServiceNameAvailable(string cloudServiceName)
        {
            using (ComputeManagementClient client = new ComputeManagementClient(_certificateCloudCredentials))
            {
                return client.HostedServices.CheckNameAvailability(cloudServiceName).IsAvailable;
            }
        }

        /// <summary>
        /// Returns the name of the first cloud service in the resource group whose production
        /// deployment has a role named virtualMachineName, or null if none has.
        /// </summary>
        public string GetCloudServiceContainingVM(string virtualMachineName, string resourceGroup)
        {
            using (ComputeManagementClient client = new ComputeManagementClient(_certificateCloudCredentials))
            {
                // The query is lazy, so FirstOrDefault fetches deployments one service at a time
                // and stops at the first match; it must run inside the using block because the
                // predicate captures client.
                var cloudService = client
                    .HostedServices
                    .List()
                    .Where(service => service.Properties
                                             .ExtendedProperties
                                             .ContainsKey(ResourceGroupKey) &&
                                      service.Properties.ExtendedProperties[ResourceGroupKey] == resourceGroup)
                    .Where(IsVirtualMachineExists(virtualMachineName, client))
                    .FirstOrDefault();

                return cloudService?.ServiceName;
            }
        }

        /// <summary>
        /// Builds a predicate over the given client; a service with no production deployment
        /// (ResourceNotFound) counts as not holding the VM, while any other error ends the whole
        /// search as WindowsAzureRequestExecutionFailedException.
        /// </summary>
        private static Func<HostedServiceListResponse.HostedService, bool> IsVirtualMachineExists(string name, ComputeManagementClient client)
        {
            return service =>
            {
                try
                {
                    return client
                        .Deployments
                        .GetBySlot(service.ServiceName, DeploymentSlot.Production)
                        .Roles
                        .Any(role => role.RoleName == name);
                }
                catch (CloudException e)
                {
                    HandleCloudException(e);
                }

                return false;
            };
        }

        /// <summary>
        /// Both overloads return null on ResourceNotFound and rethrow other failures wrapped;
        /// callers take that null to mean the deployment is absent.
        /// </summary>
        private DeploymentGetResponse GetDeploymentInternal(string cloudServiceName, string deploymentName)
        {
            try
            {
                using (ComputeManagementClient client = new ComputeManagementClient(_certificateCloudCredentials))
                {
                    DeploymentGetResponse deployment = client.Deployments.GetByName(cloudServiceName, deploymentName);
                    return deployment;
                }
            }
            catch (CloudException e)
            {
                HandleCloudException(e);
            }
            return null;
        }

        private DeploymentGetResponse GetDeploymentInternal(string cloudServiceName, DeploymentSlot deploymentSlot)
        {
            try
            {
                using (ComputeManagementClient client = new ComputeManagementClient(_certificateCloudCredentials))
                {
                    DeploymentGetResponse deployment = client.Deployments.GetBySlot(cloudServiceName, deploymentSlot);
                    return deployment;
                }
            }
            catch (CloudException e)
            {
                HandleCloudException(e);
            }
            return null;
        }

        /// <summary>
        /// Swallows only errors whose code parses to ResourceNotFound so callers go on to their
        /// null or false result; every other error, including a code that parses to None, is
        /// rethrown wrapped.
        /// </summary>
        private static void HandleCloudException(CloudException e)
        {
            WindowsAzureErrorCode windowsAzureErrorCode = ParseWindowsAzureErrorCode(e.Error.Code);

            if (windowsAzureErrorCode.Equals(WindowsAzureErrorCode.ResourceNotFound))
            {
                return;
            }
            throw new WindowsAzureRequestExecutionFailedException(e.Message, e);
        }

        /// <summary>
        /// Matches the code against the enum names ignoring case; an unknown code becomes None,
        /// which HandleCloudException treats as a real failure.
        /// </summary>
        private static WindowsAzureErrorCode ParseWindowsAzureErrorCode(string value)
        {
            WindowsAzureErrorCode result;
            return !Enum.TryParse(value, true, out result) ? WindowsAzureErrorCode.None : result;
        }

        /// <summary>
        /// Unknown or empty slot values map to Production, the same slot ListVirtualMachines and
        /// GetCloudServiceContainingVM read.
        /// </summary>
        private static DeploymentSlot ParseDeploymentSlot(string value)
        {
            DeploymentSlot result;
            return !Enum.TryParse(value, true, out result) ? DeploymentSlot.Production : result;
        }
    }
}
