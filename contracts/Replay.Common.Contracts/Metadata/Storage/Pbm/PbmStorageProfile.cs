using System.Collections.Generic;

namespace Replay.Common.Contracts.Metadata.Storage.Pbm
{
    /// <summary>
    /// A vCenter storage policy (SPBM profile) and the datastores that satisfy it.
    /// </summary>
    public class PbmStorageProfile
    {
        public string Id { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        /// <summary>Managed object ids of the compatible datastores.</summary>
        public ICollection<string> CompatibleDatastores { get; } = new List<string>();
    }
}
