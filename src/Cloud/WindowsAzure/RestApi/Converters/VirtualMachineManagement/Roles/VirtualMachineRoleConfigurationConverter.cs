/*
 * Builds a library Role from a contract virtual machine role configuration and is the entry point
 * that pulls in the other converters. Fixed values come first: the guest agent flag and a role
 * type taken from the configuration type's VirtualMachineType member. Each optional member is then
 * set only when non-empty. Configuration sets, data disks and the operating system disk go to
 * their converters, resource extension references go to ToResourceExtensionReference, and
 * MediaLocation is parsed into a Uri. An exception from any nested converter, such as
 * NotSupportedException for provisioning sets, ends the conversion with no role returned.
 */
using Microsoft.WindowsAzure.Management.Compute.Models;
using Replay.Common.Contracts.Cloud.WindowsAzure.RestApi.VirtualMachineManagement.Roles;
using Replay.Common.Contracts.Cloud.WindowsAzure.RestApi.VirtualMachineManagement.Roles.ConfigurationSets;
using Replay.Common.Contracts.Cloud.WindowsAzure.RestApi.VirtualMachineManagement.Roles.Disks;
using Replay.Common.Implementation.Cloud.WindowsAzure.RestApi.Converters.VirtualMachineManagement.Roles.ConfigurationSets;
using Replay.Common.Implementation.Cloud.WindowsAzure.RestApi.Converters.VirtualMachineManagement.Roles.Disks;
using System;
using System.Linq;

namespace Replay.Common.Implementation.Cloud.WindowsAzure.RestApi.Converters.VirtualMachineManagement.Roles
{
    public static class VirtualMachineRoleConfigurationConverter
    {
        public static Role ToRole(this VirtualMachineRoleConfiguration configuration)
        {
            var role = new Role
            {
                ProvisionGuestAgent = configuration.ProvisionGuestAgent,
                RoleType = VirtualMachineRoleConfiguration.VirtualMachineType,
            };
            if(!String.IsNullOrEmpty(configuration.VirtualMachineName)) { role.RoleName = configuration.VirtualMachineName; }
            if(!String.IsNullOrEmpty(configuration.AvailabilitySetName)) { role.AvailabilitySetName = configuration.AvailabilitySetName; }
            if(configuration.ConfigurationSets != null && configuration.ConfigurationSets.Any())
            {
                role.ConfigurationSets = configuration.ConfigurationSets.Select(cs => cs.ToConfigurationSet()).ToList();
            }
            if(configuration.ResourceExtensionReferences != null && configuration.ResourceExtensionReferences.Any())
            {
                role.ResourceExtensionReferences = configuration.ResourceExtensionReferences.Select(r => r.ToResourceExtensionReference()).ToList();
            }
            if(!String.IsNullOrEmpty(configuration.VirtualMachineImageName)) { role.VMImageName = configuration.VirtualMachineImageName; }
            // new Uri throws UriFormatException for text that is not an absolute URI.
            if(!String.IsNullOrEmpty(configuration.MediaLocation)) { role.MediaLocation = new Uri(configuration.MediaLocation); }
            if(configuration.DataVirtualHardDisks != null && configuration.DataVirtualHardDisks.Any())
            {
                role.DataVirtualHardDisks = configuration.DataVirtualHardDisks.Select(d => d.ToDataVirtualHardDisk()).ToList();
            }
            if(configuration.OperatingSystemVirtualHardDisk != null)
            {
                role.OSVirtualHardDisk = configuration.OperatingSystemVirtualHardDisk.ToOperatingSystemVirtualHardDisk();
            }
            if(!String.IsNullOrEmpty(configuration.VirtualMachineSize)) { role.RoleSize = configuration.VirtualMachineSize; }

            return role;
        }
    }
}
