/*
 * Declares read calls for Exchange cluster data: the cluster store, the virtual servers, and one
 * virtual instance name. Instances come from IVirtualExchangeServerHelperFactory, each bound to a
 * server name and credentials.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Replay.Common.Contracts.Metadata.Exchange;

namespace Replay.Common.Implementation.Metadata.Exchange
{
	public interface IVirtualExchangeServerHelper
	{
		[SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "It is a method")]
		ExchangeClusterStore GetExchangeClusterInformation();

		[SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "It is a method")]
		IEnumerable<ExchangeVirtualServer> GetExchangeVirtualServers();

		[SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "It is a method")]
		string GetExchangeSingleVirtualInstanceName();
	}
}
