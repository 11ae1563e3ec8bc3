using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>Paths of the virtual disks attached to a machine.</summary>
    [CollectionDataContract]
    public class VirtualDiskCollection : Collection<string>
    {
    }
}
