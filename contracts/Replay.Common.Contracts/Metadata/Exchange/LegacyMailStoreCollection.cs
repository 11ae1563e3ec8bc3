using System.Collections.ObjectModel;

namespace Replay.Common.Contracts.Metadata.Exchange
{
    /// <summary>
    /// A list of LegacyMailStore.
    /// </summary>
    public class LegacyMailStoreCollection : Collection<LegacyMailStore>
    {
    }
}
