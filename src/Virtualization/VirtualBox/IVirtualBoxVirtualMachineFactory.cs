/*
 * Offers two entry points, Create and Attach, which take the same location, parameters and common
 * metadata and both return the shared IVirtualMachine abstraction.
 */
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Virtualization;

namespace Replay.Common.Implementation.Virtualization.VirtualBox
{
	public interface IVirtualBoxVirtualMachineFactory
	{
		IVirtualMachine Create(VirtualBoxVirtualMachineLocation location, VirtualMachineParameters virtualMachineParameters, ICommonMetadata commonAgentMetadata);

		IVirtualMachine Attach(VirtualBoxVirtualMachineLocation location, VirtualMachineParameters virtualMachineParameters, ICommonMetadata commonAgentMetadata);
	}
}
