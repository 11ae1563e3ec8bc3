using System.Collections.ObjectModel;

namespace Replay.Common.Contracts.Metadata.Oracle
{
    /// <summary>
    /// A list of OracleInstanceSummary.
    /// </summary>
    public class OracleInstanceSummaryCollection : Collection<OracleInstanceSummary>
    {
    }
}
