/*
 * The full description of one virtual machine in a deployment: name, size, availability set, guest
 * agent flag, configuration sets, extensions, image or media location, system disk and data disks.
 * VirtualMachineType and the configuration sets' kind names are constants or fixed per type, so
 * they cannot be set per machine.
 */
using System.Collections.Generic;
using Replay.Common.Contracts.Cloud.WindowsAzure.RestApi.VirtualMachineManagement.Roles.ConfigurationSets;
using Replay.Common.Contracts.Cloud.WindowsAzure.RestApi.VirtualMachineManagement.Roles.Disks;

namespace Replay.Common.Contracts.Cloud.WindowsAzure.RestApi.VirtualMachineManagement.Roles
{
    public class VirtualMachineRoleConfiguration
    {
        public const string VirtualMachineType = "PersistentVMRole";

        public string VirtualMachineName { get; set; }

        public string VirtualMachineSize { get; set; }

        public string AvailabilitySetName { get; set; }

        public bool ProvisionGuestAgent { get; set; }

        public IList<ConfigurationSetBase> ConfigurationSets { get; set; }

        public IList<ResourceExtensionReference> ResourceExtensionReferences { get; set; }

        public string VirtualMachineImageName { get; set; }

        public string MediaLocation { get; set; }

        public OperatingSystemVirtualHardDisk OperatingSystemVirtualHardDisk { get; set; }

        public IList<DataVirtualHardDisk> DataVirtualHardDisks { get; set; }
    }
}
