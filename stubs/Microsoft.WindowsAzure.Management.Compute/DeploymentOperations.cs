// Stands in for Microsoft.WindowsAzure.Management.Compute (the classic Azure Service Management
// SDK, Hyak generation), which no registry serves.
using Microsoft.Azure;
using Microsoft.WindowsAzure.Management.Compute.Models;

namespace Microsoft.WindowsAzure.Management.Compute
{
    public class DeploymentOperations
    {
        private readonly CertificateCloudCredentials _credentials;

        internal DeploymentOperations(CertificateCloudCredentials credentials)
        {
            _credentials = credentials;
        }

        /// <summary>
        /// Reads the in-memory inventory for these credentials instead of calling the Service
        /// Management API.
        /// </summary>
        public DeploymentGetResponse GetByName(string serviceName, string deploymentName)
        {
            var deployments = SubscriptionInventory.For(_credentials).DeploymentsOf(serviceName);
            return SubscriptionInventory.Find(deployments, d => d.Name == deploymentName, "The deployment " + deploymentName);
        }

        public DeploymentGetResponse GetBySlot(string serviceName, DeploymentSlot deploymentSlot)
        {
            var deployments = SubscriptionInventory.For(_credentials).DeploymentsOf(serviceName);
            return SubscriptionInventory.Find(deployments, d => d.DeploymentSlot == deploymentSlot, "A " + deploymentSlot + " deployment of " + serviceName);
        }
    }
}
