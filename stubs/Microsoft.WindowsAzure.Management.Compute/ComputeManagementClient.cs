// Stands in for Microsoft.WindowsAzure.Management.Compute (the classic Azure Service Management
// SDK, Hyak generation), which no registry serves.
using System;
using Microsoft.Azure;

namespace Microsoft.WindowsAzure.Management.Compute
{
    /// <summary>
    /// Cloud services, their deployments and virtual machines, over the subscription's
    /// <see cref="SubscriptionInventory"/>.
    /// </summary>
    public class ComputeManagementClient : IDisposable
    {
        public ComputeManagementClient(CertificateCloudCredentials credentials)
        {
            HostedServices = new HostedServiceOperations(credentials);
            Deployments = new DeploymentOperations(credentials);
            VirtualMachines = new VirtualMachineOperations(credentials);
        }

        public HostedServiceOperations HostedServices { get; }

        public DeploymentOperations Deployments { get; }

        public VirtualMachineOperations VirtualMachines { get; }

        public void Dispose()
        {
        }
    }
}
