using Replay.Common.Contracts.Metadata.Oracle;

namespace Replay.Common.Contracts.Metadata
{
    /// <summary>
    /// The credentials used to gather a machine's application metadata.
    /// </summary>
    public class MetadataCredentials
    {
        public BaseCredentials DefaultCredentials { get; set; }

        public OracleCredentials OracleCredentials { get; set; }
    }
}
