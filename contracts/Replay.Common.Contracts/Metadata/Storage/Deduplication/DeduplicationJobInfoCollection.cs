using System.Collections.ObjectModel;

namespace Replay.Common.Contracts.Metadata.Storage.Deduplication
{
    /// <summary>
    /// A list of DeduplicationJobInfo.
    /// </summary>
    public class DeduplicationJobInfoCollection : Collection<DeduplicationJobInfo>
    {
    }
}
