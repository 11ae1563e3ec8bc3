/*
 * Turns a virtual machine role contract into VirtualMachineCreateParameters for one machine. The
 * single configuration is first converted to a compute Role by
 * VirtualMachineRoleConfigurationConverter.ToRole. Each populated property of that Role is then
 * copied onto the create parameters. Properties that are null, empty or without a value keep
 * whatever the new parameter object holds.
 */
namespace Replay.Common.Implementation.Cloud.WindowsAzure.RestApi.Converters.VirtualMachineManagement
{
    using System.Linq;
    using Microsoft.WindowsAzure.Management.Compute.Models;
    using Replay.Common.Implementation.Cloud.WindowsAzure.RestApi.Converters.VirtualMachineManagement.Roles;
    using VirtualMachineRoleRequest = Replay.Common.Contracts.Cloud.WindowsAzure.RestApi.VirtualMachineManagement.VirtualMachineRole;

    public static class VirtualMachineRoleConverter
    {
        public static VirtualMachineCreateParameters ToVirtualMachineCreateParameters(this VirtualMachineRoleRequest role)
        {
            var result = new VirtualMachineCreateParameters();

            // A null or empty configuration list returns a parameter object with nothing assigned.
            if (role.VirtualMachinesConfigurations == null || !role.VirtualMachinesConfigurations.Any())
            {
                return result;
            }

            // Single() throws InvalidOperationException when there are two or more configurations,
            // so exactly one must reach this point.
            Role model = VirtualMachineRoleConfigurationConverter.ToRole(role.VirtualMachinesConfigurations.Single());

            if (!string.IsNullOrEmpty(model.AvailabilitySetName))
            {
                result.AvailabilitySetName = model.AvailabilitySetName;
            }

            // Empty collections are skipped as well as null ones, so an empty ConfigurationSets,
            // DataVirtualHardDisks or ResourceExtensionReferences list is never assigned to the
            // result.
            if (model.ConfigurationSets != null && model.ConfigurationSets.Any())
            {
                result.ConfigurationSets = model.ConfigurationSets;
            }

            if (model.DataVirtualHardDisks != null && model.DataVirtualHardDisks.Any())
            {
                result.DataVirtualHardDisks = model.DataVirtualHardDisks;
            }

            if (model.MediaLocation != null)
            {
                result.MediaLocation = model.MediaLocation;
            }

            if (model.OSVirtualHardDisk != null)
            {
                result.OSVirtualHardDisk = model.OSVirtualHardDisk;
            }

            // ProvisionGuestAgent is nullable. Only an explicit true or false is copied, so an
            // unset flag stays unset on the result.
            if (model.ProvisionGuestAgent.HasValue)
            {
                result.ProvisionGuestAgent = model.ProvisionGuestAgent;
            }

            if (model.ResourceExtensionReferences != null && model.ResourceExtensionReferences.Any())
            {
                result.ResourceExtensionReferences = model.ResourceExtensionReferences;
            }

            if (!string.IsNullOrEmpty(model.RoleName))
            {
                result.RoleName = model.RoleName;
            }

            if (!string.IsNullOrEmpty(model.RoleSize))
            {
                result.RoleSize = model.RoleSize;
            }

            if (model.VMImageInput != null)
            {
                result.VMImageInput = model.VMImageInput;
            }

            if (!string.IsNullOrEmpty(model.VMImageName))
            {
                result.VMImageName = model.VMImageName;
            }

            return result;
        }
    }
}
