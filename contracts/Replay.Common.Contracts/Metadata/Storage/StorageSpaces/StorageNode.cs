using System.Collections.Generic;

namespace Replay.Common.Contracts.Metadata.Storage.StorageSpaces
{
    /// <summary>
    /// An MSFT_StorageNode row and the pools it reaches.
    /// </summary>
    public class StorageNode : StorageObject
    {
        public string Name { get; set; }

        public NameFormat NameFormat { get; set; }

        public OperationalStatus OperationalStatus { get; set; }

        public List<StoragePool> Pools { get; } = new List<StoragePool>();
    }
}
