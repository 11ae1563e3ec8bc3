using System.Collections.Generic;

namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// A machine exported to an ESXi host or vCenter: the server and login, the managed-object ids
    /// of where it goes, how it is created and how its disks are placed and provisioned.
    /// </summary>
    public interface IVmwareEsxVirtualMachineLocation : IVirtualMachineLocation
    {
        string VcenterHost { get; }

        int VcenterPort { get; }

        string UserName { get; }

        string Password { get; }

        string DatacenterId { get; }

        string ComputeResourceId { get; }

        string ResourcePoolId { get; }

        string DatastoreId { get; }

        /// <summary>A path of folder ids under the datacenter's VM folder.</summary>
        string FolderId { get; }

        /// <summary>The UUID of an existing machine to update; none creates one.</summary>
        string Uuid { get; }

        /// <summary>The hardware version, e.g. "vmx-13".</summary>
        string VirtualMachineVersion { get; }

        string StorageProfileId { get; }

        bool UseVirtualMachineConfigurationFiles { get; }

        bool GenerateNewMacAddressAndUuid { get; }

        bool RemoveRapidRecoveryKeys { get; }

        VmwareEsxDiskProvisioning Provisioning { get; }

        /// <summary>The VDDK transport modes to try, e.g. "san:hotadd:nbdssl".</summary>
        string PreferredTransport { get; }

        VmwareEsxDiskAllocation AllocationPolicy { get; }

        IList<VmwareEsxDiskStorageMapping> DiskStorageMappings { get; }
    }
}
