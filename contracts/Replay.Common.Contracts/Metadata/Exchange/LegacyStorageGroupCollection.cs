using System.Collections.ObjectModel;

namespace Replay.Common.Contracts.Metadata.Exchange
{
    /// <summary>
    /// A list of LegacyStorageGroup.
    /// </summary>
    public class LegacyStorageGroupCollection : Collection<LegacyStorageGroup>
    {
    }
}
