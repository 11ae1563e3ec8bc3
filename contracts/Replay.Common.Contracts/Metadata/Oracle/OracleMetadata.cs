using Replay.Common.Contracts.Metadata.Oracle.Enums;
using WCFClientBase;

namespace Replay.Common.Contracts.Metadata.Oracle
{
    /// <summary>
    /// A host's full Oracle metadata.
    /// </summary>
    public class OracleMetadata
    {
        public OracleHomeCollection Homes { get; set; } = new OracleHomeCollection();

        public ServerError MetadataError { get; set; }

        public OracleHealthStatus HealthStatus { get; set; }

        /// <summary>True when any Oracle home was found.</summary>
        public bool IsOracleServerInstalled => Homes != null && Homes.Count > 0;
    }
}
