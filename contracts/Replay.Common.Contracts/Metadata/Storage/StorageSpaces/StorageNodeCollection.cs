using System.Collections.Generic;

namespace Replay.Common.Contracts.Metadata.Storage.StorageSpaces
{
    /// <summary>
    /// A list of StorageNode objects.
    /// </summary>
    public class StorageNodeCollection : List<StorageNode>
    {
        public StorageNodeCollection(IEnumerable<StorageNode> items)
            : base(items)
        {
        }
    }
}
