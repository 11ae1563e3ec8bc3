using System.Collections.ObjectModel;

namespace Replay.Common.Contracts.Metadata.Storage
{
    /// <summary>
    /// A list of Disk.
    /// </summary>
    public class DiskCollection : Collection<Disk>
    {
    }
}
