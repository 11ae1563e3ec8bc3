using System.Collections.ObjectModel;

namespace Replay.Common.Contracts.Metadata.Network
{
    /// <summary>
    /// A list of IPAddress.
    /// </summary>
    public class IPAddressesCollection : Collection<IPAddress>
    {
    }
}
