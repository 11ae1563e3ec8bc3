namespace Replay.Common.Contracts.Metadata.Oracle
{
    /// <summary>
    /// A host's Oracle homes and instances, without database details.
    /// </summary>
    public class OracleSummaryMetadata
    {
        public OracleHomeSummaryCollection Homes { get; set; } = new OracleHomeSummaryCollection();
    }
}
