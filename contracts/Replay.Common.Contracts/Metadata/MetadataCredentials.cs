using Replay.Common.Contracts.Metadata.Oracle;
using Replay.Common.Contracts.Metadata.Sql;

namespace Replay.Common.Contracts.Metadata
{
    /// <summary>
    /// The credentials used to gather a machine's application metadata.
    /// </summary>
    public class MetadataCredentials
    {
        public BaseCredentials DefaultCredentials { get; set; }

        public BaseCredentials ExchangeCredentials { get; set; }

        public OracleCredentials OracleCredentials { get; set; }

        public SqlCredentials SqlCredentials { get; set; }
    }
}
