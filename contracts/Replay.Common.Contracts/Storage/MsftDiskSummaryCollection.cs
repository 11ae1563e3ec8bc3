using System.Collections.ObjectModel;

namespace Replay.Common.Contracts.Storage
{
    /// <summary>
    /// The summaries of all disks.
    /// </summary>
    public class MsftDiskSummaryCollection : Collection<MsftDiskSummary>
    {
    }
}
