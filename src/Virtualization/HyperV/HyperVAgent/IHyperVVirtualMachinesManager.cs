/*
 * Lists the virtual disks of a virtual machine picked by its Guid, either on their own or together
 * with each disk's snapshots.
 */
using System;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Virtualization.HyperV;

namespace Replay.Common.Implementation.Virtualization.HyperV.HyperVAgent
{
    /// <summary>
    /// The Hyper-V agent's virtual machine sessions.
    /// </summary>
    public interface IHyperVVirtualMachinesManager
    {
        VirtualDiskCollection GetVirtualDisks(Guid virtualMachineId);

        VirtualDiskWithSnapshotsCollection GetVirtualDisksWithSnapshots(Guid virtualMachineId);
    }
}
