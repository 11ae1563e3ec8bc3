/*
 * Names the network adapter models a caller can pass to IVirtualBoxClient.ModifyVirtualMachine;
 * Undefined is zero and is that method's default, the hardware models are numbered 1 to 5, and
 * virtio stands apart at int.MaxValue.
 */
using System.Diagnostics.CodeAnalysis;

namespace Replay.Common.Implementation.Virtualization.VirtualBox
{
	public enum NetworkAdapterType
	{
		Undefined = 0,
		AdapterAm79C970A = 1,
		AdapterAm79C973 = 2,
		Adapter82540EM = 3,
		Adapter82543GC = 4,
		Adapter82545EM = 5,
		[SuppressMessage("Microsoft.Naming", "CA1709:IdentifiersShouldBeCasedCorrectly", MessageId = "virtio", Justification = "It means 'virtual i/o'")]
		[SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "virtio", Justification = "It means 'virtual i/o'")]
		virtio = int.MaxValue
	}
}
