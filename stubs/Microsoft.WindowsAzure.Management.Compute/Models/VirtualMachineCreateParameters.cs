// Stands in for Microsoft.WindowsAzure.Management.Compute (the classic Azure Service Management
// SDK, Hyak generation), which no registry serves.
using System;
using System.Collections.Generic;

namespace Microsoft.WindowsAzure.Management.Compute.Models
{
    public class VirtualMachineCreateParameters
    {
        public string RoleName { get; set; }

        public string RoleSize { get; set; }

        public string AvailabilitySetName { get; set; }

        public bool? ProvisionGuestAgent { get; set; }

        public IList<ConfigurationSet> ConfigurationSets { get; set; } = new List<ConfigurationSet>();

        public IList<ResourceExtensionReference> ResourceExtensionReferences { get; set; } = new List<ResourceExtensionReference>();

        public string VMImageName { get; set; }

        /// <summary>
        /// The stub's VMImageInput has no members, while the SDK's carries the OS and data disk
        /// configurations for a VM image.
        /// </summary>
        public VMImageInput VMImageInput { get; set; }

        public Uri MediaLocation { get; set; }

        public OSVirtualHardDisk OSVirtualHardDisk { get; set; }

        public IList<DataVirtualHardDisk> DataVirtualHardDisks { get; set; } = new List<DataVirtualHardDisk>();
    }
}
