/*
 * Builds IVirtualMachine objects for a Hyper-V location. Create and Attach take identical
 * arguments: the location, machine parameters, agent metadata, the Hyper-V agent version wanted on
 * the host, and a cancellation token.
 */
using System;
using System.Threading;
using Replay.Common.Contracts.Metadata;

namespace Replay.Common.Contracts.Virtualization.HyperV
{
    public interface IHyperVVirtualMachineFactory
    {
        IVirtualMachine Create(
            IHyperVVirtualMachineLocation hyperVVirtualMachineLocation, VirtualMachineParameters virtualMachineParameters, ICommonMetadata commonAgentMetadata,
            Version desiredHyperVAgentVersion, CancellationToken cancellationToken);

        IVirtualMachine Attach(
            IHyperVVirtualMachineLocation hyperVVirtualMachineLocation, VirtualMachineParameters virtualMachineParameters, ICommonMetadata commonAgentMetadata,
            Version desiredHyperVAgentVersion, CancellationToken cancellationToken);
    }
}
