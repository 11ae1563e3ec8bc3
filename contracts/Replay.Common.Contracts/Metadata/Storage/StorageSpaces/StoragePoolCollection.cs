using System.Collections.Generic;

namespace Replay.Common.Contracts.Metadata.Storage.StorageSpaces
{
    /// <summary>
    /// A list of StoragePool objects.
    /// </summary>
    public class StoragePoolCollection : List<StoragePool>
    {
        public StoragePoolCollection(IEnumerable<StoragePool> items)
            : base(items)
        {
        }
    }
}
