/*
 * Creates a helper bound to one server name and its credentials.
 */
namespace Replay.Common.Implementation.Metadata.Exchange
{
	public interface IVirtualExchangeServerHelperFactory
	{
		IVirtualExchangeServerHelper Create(
			string serverName, string userName, string password);
	}
}
