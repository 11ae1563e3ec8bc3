/*
 * Abstract description of one virtual network adapter type: a display name, a priority number and
 * a new vSphere device object. Two checks decide whether the ESX host version and the guest OS
 * with its processor architecture support it.
 */
using Replay.Common.Contracts.Metadata.System;
using System;

namespace Replay.Common.Implementation.Virtualization.ESXi.VirtualEthernetCards
{
	public abstract class VirtualEthernetCardBase
	{
		public abstract string Name { get; }

		public abstract uint Priority { get; }

		public abstract VimApi.VirtualEthernetCard NativeObject { get; }

		public abstract bool IsSupportedByEsxVersion(Version esxVersion);

		public abstract bool IsSupportedByGuestOperatingSystem(OperatingSystemFamily operatingSystemFamily, ProcessorArchitecture processorArchitecture);
	}
}
