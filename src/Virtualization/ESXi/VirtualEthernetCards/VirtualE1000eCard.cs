/*
 * Describes the E1000e adapter with priority 1, the lowest number among the sibling adapters.
 * NativeObject creates a new VirtualE1000e each time. ESX support uses the same strict comparison
 * as the siblings.
 */
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Implementation.Virtualization.VSphereApi;
using System;

namespace Replay.Common.Implementation.Virtualization.ESXi.VirtualEthernetCards
{
	public class VirtualE1000ECard : VirtualEthernetCardBase
	{
		public override string Name
		{
			get { return "E1000e"; }
		}

		public override uint Priority
		{
			get { return 1; }
		}
		
		public override VimApi.VirtualEthernetCard NativeObject
		{
			get { return new VimApi.VirtualE1000e(); }
		}

		public override bool IsSupportedByEsxVersion(Version esxVersion)
		{
			return esxVersion > EsxServer.MinSupportedEsxServerVersionForProtect.MinSupportedVersion;
		}

		public override bool IsSupportedByGuestOperatingSystem(OperatingSystemFamily operatingSystemFamily, ProcessorArchitecture processorArchitecture)
		{
			// Only Windows families whose underlying enum value exceeds 9 qualify. Linux and other
			// families return false, and the architecture is ignored.
			return operatingSystemFamily.IsWindows() && (int)operatingSystemFamily > 9;
		}
	}
}
