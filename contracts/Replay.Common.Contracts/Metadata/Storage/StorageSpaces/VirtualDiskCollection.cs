using System.Collections.Generic;

namespace Replay.Common.Contracts.Metadata.Storage.StorageSpaces
{
    /// <summary>
    /// A list of VirtualDisk objects.
    /// </summary>
    public class VirtualDiskCollection : List<VirtualDisk>
    {
        public VirtualDiskCollection(IEnumerable<VirtualDisk> items)
            : base(items)
        {
        }
    }
}
