using System.Threading;
using Replay.Common.Contracts.Cloud.Credentials;
using Replay.Common.Contracts.Metadata;

namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// Makes the target machine for a location: a new one (Create) or one that exists (Attach).
    /// </summary>
    public interface IVirtualMachineFactory
    {
        IVirtualMachine Create(IVirtualMachineLocation location, VirtualMachineParameters virtualMachineParameters, ICommonMetadata agentMetadata, CloudCredentials credentials, CancellationToken cancellationToken);

        IVirtualMachine Attach(IVirtualMachineLocation location, VirtualMachineParameters virtualMachineParameters, ICommonMetadata agentMetadata, CloudCredentials credentials, CancellationToken cancellationToken);
    }
}
