/*
 * Maps between the five known virtual Ethernet card models, their display names and their native
 * vSphere objects, using one shared static list. GetNetworkAdapterTypes offers the names usable
 * for a host version and guest; the other two methods translate such a name to its native object
 * and back.
 */
using System.Collections.Generic;
using System.Linq;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Implementation.Virtualization.ESXi.VirtualEthernetCards;

namespace Replay.Common.Implementation.Virtualization.ESXi
{
	public static class EsxNetworkAdapterTypesSelector
	{
		private static readonly IList<VirtualEthernetCardBase> _allKnownCards = new List<VirtualEthernetCardBase>
		{
			new VirtualE1000Card(),
			new VirtualE1000ECard(),
			new VirtualFlexibleCard(),
			new VirtualVmxNet2Card(),
            new VirtualVmxNet3Card(),
		};

		public static NetworkAdapterTypeCollection GetNetworkAdapterTypes(System.Version esxServerVersion, AgentMetadata agentMetadata)
		{
			// Keeps cards supported by both the host version and the guest OS and architecture,
			// then sorts by ascending Priority, so the output follows priority rather than list
			// order.
			var networkAdapterTypes = _allKnownCards
				.Where(x => x.IsSupportedByEsxVersion(esxServerVersion) 
                    && x.IsSupportedByGuestOperatingSystem(agentMetadata.OSVersion, agentMetadata.OSArchitecture))
				.OrderBy(x => x.Priority)
				.Select(x => x.Name)
				.ToArray();

			return new NetworkAdapterTypeCollection(networkAdapterTypes);
		}

		public static VimApi.VirtualEthernetCard GetNativeTypeByName(string name)
		{
			// Names match ignoring case; an unknown name gives null, not an exception.
			VirtualEthernetCardBase foundCard = _allKnownCards.FirstOrDefault(x => string.Equals(x.Name, name, System.StringComparison.OrdinalIgnoreCase));
			return foundCard != null ? foundCard.NativeObject : null;
		}

		public static string GetNetworkAdapterFriendlyName(VimApi.VirtualEthernetCard nativeType)
		{
			string nativeTypeString = nativeType.GetType().Name;
			// Matches by the runtime type name of each card's native object, ignoring case; no
			// match gives null.
			VirtualEthernetCardBase foundCard = _allKnownCards.FirstOrDefault(x => string.Equals(x.NativeObject.GetType().Name, nativeTypeString, System.StringComparison.OrdinalIgnoreCase));
			return foundCard != null ? foundCard.Name : null;
		}
	}
}
