// Stands in for Microsoft.WindowsAzure.Management.Compute (the classic Azure Service Management
// SDK, Hyak generation), which no registry serves.
using System.Collections.Generic;
using System.Linq;
using Microsoft.Azure;
using Microsoft.WindowsAzure.Management.Compute.Models;

namespace Microsoft.WindowsAzure.Management.Compute
{
    public class HostedServiceOperations
    {
        private readonly CertificateCloudCredentials _credentials;

        internal HostedServiceOperations(CertificateCloudCredentials credentials)
        {
            _credentials = credentials;
        }

        public HostedServiceListResponse List()
        {
            return new HostedServiceListResponse { HostedServices = SubscriptionInventory.For(_credentials).HostedServices.ToList() };
        }

        /// <summary>
        /// Gives only the name and properties, without the deployments that the real detailed
        /// response carries.
        /// </summary>
        public HostedServiceGetDetailedResponse GetDetailed(string serviceName)
        {
            var service = SubscriptionInventory.For(_credentials).FindService(serviceName);
            return new HostedServiceGetDetailedResponse { ServiceName = service.ServiceName, Properties = service.Properties };
        }

        /// <summary>
        /// The new service can run the role sizes the inventory gives for its location.
        /// </summary>
        public void Create(HostedServiceCreateParameters parameters)
        {
            var inventory = SubscriptionInventory.For(_credentials);
            if (inventory.HostedServices.Any(s => s.ServiceName == parameters.ServiceName))
            {
                throw SubscriptionInventory.Conflict("The hosted service " + parameters.ServiceName);
            }

            List<string> sizes;
            inventory.RoleSizesByLocation.TryGetValue(parameters.Location, out sizes);
            inventory.HostedServices.Add(new HostedServiceListResponse.HostedService
            {
                ServiceName = parameters.ServiceName,
                Properties = new HostedServiceProperties
                {
                    Location = parameters.Location,
                    ExtendedProperties = new Dictionary<string, string>(parameters.ExtendedProperties ?? new Dictionary<string, string>())
                },
                ComputeCapabilities = new ComputeCapabilities { VirtualMachinesRoleSizes = new List<string>(sizes ?? new List<string>()) }
            });
        }

        /// <summary>
        /// Only this inventory's services count here, whereas the real check covers cloud service
        /// names taken anywhere in Azure.
        /// </summary>
        public HostedServiceCheckNameAvailabilityResponse CheckNameAvailability(string serviceName)
        {
            var inventory = SubscriptionInventory.For(_credentials);
            return new HostedServiceCheckNameAvailabilityResponse { IsAvailable = inventory.HostedServices.All(s => s.ServiceName != serviceName) };
        }
    }
}
