using System.Threading;
using Replay.Common.Contracts.Cloud.Credentials;
using Replay.Common.Contracts.Metadata;

namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// Makes the builder that exports into a new (Create) or an existing (Attach) target machine.
    /// </summary>
    public interface IVirtualMachineBuilderFactory
    {
        IVirtualMachineBuilder Create(CancellationToken cancellationToken, IVirtualMachineLocation location, VirtualMachineParameters virtualMachineParameters, ICommonMetadata agentMetadata, CloudCredentials credentials = null);

        IVirtualMachineBuilder Attach(CancellationToken cancellationToken, IVirtualMachineLocation location, VirtualMachineParameters virtualMachineParameters, ICommonMetadata agentMetadata, CloudCredentials credentials = null);
    }
}
