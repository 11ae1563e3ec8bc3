/*
 * Describes the E1000 adapter with priority 2. Each read of NativeObject creates a new
 * VirtualE1000. It is supported only on ESX versions strictly greater than the protect minimum, so
 * a host at exactly that version is rejected.
 */
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Implementation.Virtualization.VSphereApi;
using System;

namespace Replay.Common.Implementation.Virtualization.ESXi.VirtualEthernetCards
{
	public class VirtualE1000Card : VirtualEthernetCardBase
	{
		public override string Name
		{
			get { return "E1000"; }
		}

		public override uint Priority
		{
			get { return 2; }
		}

		public override VimApi.VirtualEthernetCard NativeObject
		{
			get { return new VimApi.VirtualE1000(); }
		}

		public override bool IsSupportedByEsxVersion(Version esxVersion)
		{
			return esxVersion > EsxServer.MinSupportedEsxServerVersionForProtect.MinSupportedVersion;
		}

		public override bool IsSupportedByGuestOperatingSystem(OperatingSystemFamily operatingSystemFamily, ProcessorArchitecture processorArchitecture)
		{
			// Relies on the numeric enum order: Windows families with a value above Windows2003
			// qualify, but Windows2003 itself does not. Every Linux family qualifies on any
			// architecture.
			return (operatingSystemFamily.IsWindows() && (int)operatingSystemFamily > (int)OperatingSystemFamily.Windows2003)
				   || operatingSystemFamily.IsLinux();
		}
	}
}
