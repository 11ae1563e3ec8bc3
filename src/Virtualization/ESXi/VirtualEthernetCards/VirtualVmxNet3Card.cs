/*
 * Describes the VMXNET 3 adapter with priority 5, the highest number among the sibling adapters.
 * NativeObject creates a new VirtualVmxnet3 each time. ESX support requires a version strictly
 * above the protect minimum.
 */
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Implementation.Virtualization.VSphereApi;
using System;

namespace Replay.Common.Implementation.Virtualization.ESXi.VirtualEthernetCards
{
	public class VirtualVmxNet3Card : VirtualEthernetCardBase
	{
		public override string Name
		{
			get { return "VMXNET 3"; }
		}

		public override uint Priority
		{
			get { return 5; }
		}

		public override VimApi.VirtualEthernetCard NativeObject
		{
			get { return new VimApi.VirtualVmxnet3(); }
		}

		public override bool IsSupportedByEsxVersion(Version esxVersion)
		{
			return esxVersion > EsxServer.MinSupportedEsxServerVersionForProtect.MinSupportedVersion;
		}

		public override bool IsSupportedByGuestOperatingSystem(OperatingSystemFamily operatingSystemFamily, ProcessorArchitecture processorArchitecture)
		{
			// Windows families with an enum value above WindowsXP qualify, but WindowsXP itself
			// does not. Every Linux family qualifies regardless of architecture.
			return (operatingSystemFamily.IsWindows() && (int)operatingSystemFamily > (int)OperatingSystemFamily.WindowsXP)
				   || operatingSystemFamily.IsLinux();
		}
	}
}
