using System.Collections.ObjectModel;

namespace Replay.Common.Contracts.Metadata.Network
{
    public class NetworkAdapterCollection : Collection<NetworkAdapter>
    {
    }
}
