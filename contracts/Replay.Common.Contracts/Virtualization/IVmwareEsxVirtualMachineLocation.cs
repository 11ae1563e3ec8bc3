using System.Collections.Generic;

namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// A machine exported to an ESXi host or vCenter, with the disks' datastore choice.
    /// </summary>
    public interface IVmwareEsxVirtualMachineLocation : IVirtualMachineLocation
    {
        VmwareEsxDiskAllocation AllocationPolicy { get; }

        IList<VmwareEsxDiskStorageMapping> DiskStorageMappings { get; }
    }
}
