/*
 * Describes the adapter named "Flexible" with priority 3. The device it creates is
 * VimApi.VirtualPCNet32. ESX support requires a version strictly above the protect minimum.
 */
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Implementation.Virtualization.VSphereApi;
using System;

namespace Replay.Common.Implementation.Virtualization.ESXi.VirtualEthernetCards
{
	public class VirtualFlexibleCard : VirtualEthernetCardBase
	{
		public override string Name
		{
			get { return "Flexible"; }
		}

		public override uint Priority
		{
			get { return 3; }
		}

		public override VimApi.VirtualEthernetCard NativeObject
		{
			get { return new VimApi.VirtualPCNet32(); }
		}

		public override bool IsSupportedByEsxVersion(Version esxVersion)
		{
			return esxVersion > EsxServer.MinSupportedEsxServerVersionForProtect.MinSupportedVersion;
		}

		public override bool IsSupportedByGuestOperatingSystem(OperatingSystemFamily operatingSystemFamily, ProcessorArchitecture processorArchitecture)
		{
			// Accepts every guest OS family and architecture, unlike the sibling adapters.
			return true;
		}
	}
}
