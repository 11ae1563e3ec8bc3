using System.Collections.ObjectModel;

namespace Replay.Common.Contracts.Metadata.Network
{
    /// <summary>
    /// A list of NetworkAdapter.
    /// </summary>
    public class NetworkAdapterCollection : Collection<NetworkAdapter>
    {
    }
}
