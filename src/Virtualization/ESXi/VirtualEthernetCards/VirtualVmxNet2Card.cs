/*
 * Describes the VMXNET 2 (Enhanced) adapter with priority 4. Each read of NativeObject returns a
 * new VirtualVmxnet2. ESX support requires a version strictly above the protect minimum. Guest
 * support is limited to a few specific families and architectures.
 */
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Implementation.Virtualization.VSphereApi;
using System;

namespace Replay.Common.Implementation.Virtualization.ESXi.VirtualEthernetCards
{
	public class VirtualVmxNet2Card : VirtualEthernetCardBase
	{
		public override string Name
		{
			get { return "VMXNET 2 (Enhanced)"; }
		}

		public override uint Priority
		{
			get { return 4; }
		}

		public override VimApi.VirtualEthernetCard NativeObject
		{
			get { return new VimApi.VirtualVmxnet2(); }
		}

		public override bool IsSupportedByEsxVersion(Version esxVersion)
		{
			return esxVersion > EsxServer.MinSupportedEsxServerVersionForProtect.MinSupportedVersion;
		}

		public override bool IsSupportedByGuestOperatingSystem(OperatingSystemFamily operatingSystemFamily, ProcessorArchitecture processorArchitecture)
		{
			// Families that are neither Windows nor Linux keep this false.
			bool result = false;

			if (operatingSystemFamily.IsWindows())
			{
				// Windows2003 qualifies on any architecture and WindowsXP only on x32. Every other
				// Windows family fails.
				result = operatingSystemFamily == OperatingSystemFamily.Windows2003 ||
						(operatingSystemFamily == OperatingSystemFamily.WindowsXP && processorArchitecture == ProcessorArchitecture.x32);
			}
			else if (operatingSystemFamily.IsLinux())
			{
				// && binds tighter than ||, so the last term reads (IsUbuntu and x64). CentOs
				// qualifies on any architecture; RedHat and Ubuntu only on x64. For example,
				// RedHat on x32 returns false.
				result = operatingSystemFamily == OperatingSystemFamily.CentOs ||
						 (operatingSystemFamily == OperatingSystemFamily.RedHat && processorArchitecture == ProcessorArchitecture.x64) ||
						 operatingSystemFamily.IsUbuntu() && processorArchitecture == ProcessorArchitecture.x64;
			}

			return result;
		}
	}
}
