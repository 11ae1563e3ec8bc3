/*
 * Extends IVirtualDisk for VMDK disks with a settable Guid Id that hides the inherited Id,
 * separate mounting of the base disk and its snapshot, and a transport mode query.
 */
using System.Diagnostics.CodeAnalysis;

using Replay.Common.Contracts.Virtualization;

namespace Replay.Common.Implementation.Virtualization.Vmdk
{
	public interface IVmdkVirtualDisk : IVirtualDisk
	{
		new System.Guid Id { get; set; }

		void MountBase();

		void MountSnapshot();

		[SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "It's quite heavy method to be a property")]
		string GetTransportMode();
	}
}
