using System.Collections.ObjectModel;

namespace Replay.Common.Contracts.OperatingSystem.Provisioning.Metadata
{
    /// <summary>
    /// The summaries of all RAID controllers.
    /// </summary>
    public class RaidControllerSummaryCollection : Collection<RaidControllerSummary>
    {
    }
}
