/*
 * Makes IHyperVWmiVirtualMachine objects for a host folder, reached with credentials and the agent
 * port. CreateForVirtualAppliance takes the same arguments as Create, including the extended
 * parameters and the Hyper-V agent version.
 */
using System;
using System.Threading;

namespace Replay.Common.Contracts.Virtualization.HyperV
{
    public interface IHyperVWmiVirtualMachineFactory
    {
        IHyperVWmiVirtualMachine Create(
            string hyperVServerAddress, string userName, string password, string location, uint port, HyperVExtendedParameters extendedParameters,
            Version hyperVAgentVersion, CancellationToken cancellationToken);

        IHyperVWmiVirtualMachine CreateForVirtualAppliance(
            string hyperVServerAddress, string userName, string password, string location, uint port, HyperVExtendedParameters extendedParameters,
            Version hyperVAgentVersion, CancellationToken cancellationToken);
    }
}
