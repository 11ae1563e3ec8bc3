using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Virtualization.HyperV
{
    /// <summary>Names of a host's virtual networks.</summary>
    [CollectionDataContract]
    public class VirtualNetworksCollection : Collection<string>
    {
    }
}
