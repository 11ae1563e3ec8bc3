using System.Collections.ObjectModel;

namespace Replay.Common.Contracts.Metadata.Oracle
{
    /// <summary>
    /// A list of OracleHomeSummary.
    /// </summary>
    public class OracleHomeSummaryCollection : Collection<OracleHomeSummary>
    {
    }
}
