using System.Threading;
using Replay.Common.Contracts.Cloud.Credentials;
using Replay.Common.Contracts.Metadata;

namespace Replay.Common.Contracts.Virtualization.Azure
{
    /// <summary>
    /// Creates or attaches to an Azure export target, whose disks are kept in a blob container.
    /// </summary>
    public interface IWindowsAzureVirtualMachineFactory
    {
        IVirtualMachine Create(IWindowsAzureVirtualMachineLocation location, VirtualMachineParameters parameters, ICommonMetadata metadata, WindowsAzureResourceManagerCredentials credentials, CancellationToken cancellationToken);

        IVirtualMachine Attach(IWindowsAzureVirtualMachineLocation location, VirtualMachineParameters parameters, ICommonMetadata metadata, WindowsAzureResourceManagerCredentials credentials, CancellationToken cancellationToken);
    }
}
