/*
 * Drives the classic Azure compute, storage and network management wrappers against
 * SubscriptionInventory, an in-memory subscription keyed by name. Each test uses a name with a new
 * GUID so its state is its own, and resets it at the end. The compute test creates a cloud
 * service, a deployment and a second role. It then reads the stored role back to check how the
 * wrapper's configuration types were turned into the service's models. Setting FailWithErrorCode
 * on the inventory shows how each wrapper reacts to a service error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.WindowsAzure.Management;
using Microsoft.WindowsAzure.Management.Storage.Models;
using Replay.Common.Contracts.Cloud.WindowsAzure;
using Replay.Common.Contracts.Cloud.WindowsAzure.RestApi;
using Replay.Common.Contracts.Cloud.WindowsAzure.RestApi.VirtualMachineManagement;
using Replay.Common.Contracts.Cloud.WindowsAzure.RestApi.VirtualMachineManagement.Roles;
using Replay.Common.Contracts.Cloud.WindowsAzure.RestApi.VirtualMachineManagement.Roles.ConfigurationSets;
using Replay.Common.Contracts.Cloud.WindowsAzure.RestApi.VirtualMachineManagement.Roles.Disks;
using Replay.Common.Implementation.Cloud.WindowsAzure.RestApi;
using Xunit;

namespace Replay.Common.Implementation.Tests.Cloud
{
    /// <summary>
    /// The classic management wrappers over the SDK stand-in's in-memory subscription.
    /// </summary>
    public class AzureManagementClientWrapperTests
    {
        /// <summary>
        /// Builds one VM configuration with a network set, an RDP endpoint with a probe and a deny
        /// rule, an OS disk, a data disk and one extension. The public port varies, so the machines
        /// can be told apart.
        /// </summary>
        private static VirtualMachineRoleConfiguration Machine(string name, int rdpPort)
        {
            return new VirtualMachineRoleConfiguration
            {
                VirtualMachineName = name, VirtualMachineSize = "Small", ProvisionGuestAgent = true,
                ConfigurationSets = new List<ConfigurationSetBase>
                {
                    new NetworkConfigurationSet
                    {
                        SubnetNames = new[] { "backend" },
                        InputEndpoints = new[] { new InputEndpoint { Name = "RDP", Protocol = "tcp", PrivatePort = 3389, PublicPort = rdpPort,
                            LoadBalancerProbeConfiguration = new LoadBalancerProbe { Protocol = "Http", Path = "/", Port = 80 },
                            EndpointAclRules = new[] { new EndpointAclRule { Order = 1, Action = EndpointAclAction.Deny, RemoteSubnet = "10.0.0.0/8" } } } }
                    }
                },
                OperatingSystemVirtualHardDisk = new OperatingSystemVirtualHardDisk { DiskName = name + "-os", HostCaching = VirtualHardDiskHostCaching.ReadWrite, SourceMediaLink = "https://acct.blob.core.windows.net/vhds/" + name + ".vhd" },
                DataVirtualHardDisks = new[] { new DataVirtualHardDisk { Lun = 0, LogicalDiskSizeInGb = 0, SourceMediaLink = "https://acct.blob.core.windows.net/vhds/" + name + "-1.vhd" } },
                ResourceExtensionReferences = new[] { new ResourceExtensionReference { Name = "BGInfo", Publisher = "Microsoft.Compute", Version = "2.*",
                    ResourceExtensionParameters = new[] { new ResourceExtensionParameter { Key = "k", Value = "v", ParameterType = ResourceExtensionParameterType.Private } } } }
            };
        }

        [Fact]
        public void CloudServicesDeploymentsAndMachines()
        {
            // A fresh subscription name per run keeps this test's inventory apart from the other
            // tests.
            var subscription = "compute-" + Guid.NewGuid();
            // The sizes offered to cloud services in this location.
            SubscriptionInventory.Get(subscription).RoleSizesByLocation["West Europe"] = new List<string> { "Small", "Medium" };
            var compute = new AzureComputeManagementClientWrapper(subscription, null);

            Assert.True(compute.IsCloudServiceNameAvailable("svc"));
            // The service is created in resource group "rg", which the listings below filter on.
            compute.CreateLinkedCloudService("svc", new AzureResourceProperties { Location = "West Europe", ResourceGroup = "rg" });
            Assert.False(compute.IsCloudServiceNameAvailable("svc"));
            Assert.Equal("rg", compute.GetCloudServiceProperties("svc").ResourceGroup);
            // A service that doesn't exist gives null here, whereas
            // GetCompatibleRoleSizesForCloudService throws not-found for it.
            Assert.Null(compute.GetCloudServiceProperties("none"));
            Assert.Equal(new[] { "Small", "Medium" }, compute.ListCloudServices("rg", "West Europe").Single().AvailableVirtualMachineSizes);
            // The same location with another resource group lists nothing.
            Assert.Empty(compute.ListCloudServices("other", "West Europe"));
            Assert.Equal(new[] { "Small", "Medium" }, compute.GetCompatibleRoleSizesForCloudService("svc"));
            Assert.Throws<WindowsAzureResourceNotFoundException>(() => compute.GetCompatibleRoleSizesForCloudService("none"));

            Assert.Empty(compute.ListVirtualMachines("svc"));
            // There is no deployment yet, so the slot lookup returns null.
            Assert.Null(compute.GetDeploymentBySlot("svc", "Production"));
            compute.CreateVirtualMachineDeployment("svc", new VirtualMachineDeployment
            {
                DeploymentName = "dep", DeploymentLabel = "dep", VirtualNetworkName = "vnet",
                DnsConfigurations = new[] { new DnsServer { Name = "dns", IpAddress = "10.0.0.4" } },
                LoadBalancersConfigurations = new[] { new LoadBalancer { Name = "ilb", FrontEndIpConfiguration = new FrontEndIpConfiguration { SubnetName = "backend" } } },
                VirtualMachinesConfigurations = new[] { Machine("vm1", 50001) }
            });
            // Adds vm2 as a second role to the deployment named "dep".
            compute.AddVirtualMachineRole("svc", "dep", new VirtualMachineRole { VirtualMachinesConfigurations = new[] { Machine("vm2", 50002) } });

            // The slot is given in lower case and still matches the "Production" deployment.
            var deployment = compute.GetDeploymentBySlot("svc", "production");
            Assert.Equal(new[] { "dep", "Production", "Running", "vnet" }, new[] { deployment.Name, deployment.Slot, deployment.Status, deployment.VirtualNetwork });
            Assert.False(deployment.IsLocked);
            Assert.Null(compute.GetDeploymentByName("svc", "other"));
            var machines = compute.ListVirtualMachines("svc");
            Assert.Equal(new[] { "vm1", "vm2" }, machines.Select(m => m.VirtualMachineName));
            // Each machine keeps the RDP public port it was built with.
            Assert.Equal(new[] { 50001, 50002 }, machines.Select(m => m.InputEndpoints.Single(e => e.EndpointName == "RDP").PublicPort));
            Assert.Equal("svc", compute.GetCloudServiceContainingVM("vm2", "rg"));
            // The lookup is limited to the resource group, so "other" finds no service.
            Assert.Null(compute.GetCloudServiceContainingVM("vm2", "other"));

            // What the converters handed to the service.
            var role = SubscriptionInventory.Get(subscription).Deployments["svc"].Single().Roles.Single(r => r.RoleName == "vm2");
            // The OS disk's caching, name and media link, the size and the guest agent flag are
            // all carried into the stored role, whose type is PersistentVMRole.
            Assert.Equal(new object[] { "PersistentVMRole", "ReadWrite", "vm2-os", new Uri("https://acct.blob.core.windows.net/vhds/vm2.vhd"), "Small", true },
                new object[] { role.RoleType, role.OSVirtualHardDisk.HostCaching, role.OSVirtualHardDisk.Name, role.OSVirtualHardDisk.MediaLink, role.RoleSize, role.ProvisionGuestAgent });
            var endpoint = role.ConfigurationSets.Single().InputEndpoints.Single();
            // The private port 3389 becomes the endpoint's local port, and the data disk's size of
            // 0 is passed on as 0.
            Assert.Equal(new object[] { 3389, "Deny", "/", 0 }, new object[] { endpoint.LocalPort, endpoint.EndpointAcl.Rules.Single().Action, endpoint.LoadBalancerProbe.Path, role.DataVirtualHardDisks.Single().LogicalDiskSizeInGB });
            // The stored extension is set to Enable, and the parameter type Private is kept as its
            // name.
            Assert.Equal(new[] { "Enable", "Private" }, new[] { role.ResourceExtensionReferences.Single().State, role.ResourceExtensionReferences.Single().ResourceExtensionParameterValues.Single().Type });

            // Any error but a missing resource fails the call.
            SubscriptionInventory.Get(subscription).FailWithErrorCode = "ForbiddenError";
            // A forbidden error surfaces as WindowsAzureRequestExecutionFailedException from
            // lookups and listings alike.
            Assert.Throws<WindowsAzureRequestExecutionFailedException>(() => compute.GetDeploymentByName("svc", "dep"));
            Assert.Throws<WindowsAzureRequestExecutionFailedException>(() => compute.ListCloudServices("rg", "West Europe"));
            // Clears this subscription's state from the shared inventory.
            SubscriptionInventory.Reset(subscription);
        }

        [Fact]
        public void StorageAccountsAndNetworks()
        {
            var subscription = "storage-" + Guid.NewGuid();
            var inventory = SubscriptionInventory.Get(subscription);
            // A premium account tagged with a resource group through its extended properties.
            inventory.StorageAccounts.Add(new StorageAccount
            {
                Name = "acct", Properties = new StorageServiceProperties { Location = "West Europe", AccountType = "Premium_LRS" },
                ExtendedProperties = { { "ResourceGroup", "rg" } }
            });
            // The key that GetStorageAccountPrimaryKey is expected to return for this account.
            inventory.StorageAccountKeys["acct"] = "key==";
            inventory.VirtualNetworks.Add("vnet");
            var storage = new AzureStorageManagementClientWrapper(subscription, null);
            var network = new AzureNetworkManagementClientWrapper(subscription, null);

            Assert.Equal(new[] { "acct" }, storage.GetAvailableStorageAccounts());
            Assert.Equal("key==", storage.GetStorageAccountPrimaryKey("acct"));
            var properties = storage.GetAzureStorageAccountProperties("acct");
            // The account type "Premium_LRS" maps to PremiumLocallyRedundant, and the resource
            // group comes from the extended properties.
            Assert.Equal(new object[] { "West Europe", StorageAccountType.PremiumLocallyRedundant, "rg" }, new object[] { properties.Location, properties.StorageAccountType, properties.ResourceGroup });
            // Asking for the key of an account that doesn't exist throws
            // WindowsAzureCloudException.
            Assert.Throws<WindowsAzureCloudException>(() => storage.GetStorageAccountPrimaryKey("none"));
            Assert.Equal(new[] { "vnet" }, network.ListAvailableVirtualNetworks());

            inventory.FailWithErrorCode = "ForbiddenError";
            Assert.Throws<WindowsAzureCloudException>(() => storage.GetAvailableStorageAccounts());
            // With the same error, the storage wrapper throws while the network wrapper returns an
            // empty list.
            Assert.Empty(network.ListAvailableVirtualNetworks());
            SubscriptionInventory.Reset(subscription);
        }
    }
}
