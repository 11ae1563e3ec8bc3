/*
 * Declares full and summary Oracle reads, each blocking and Task-returning, all taking one
 * MetadataCredentials whose OracleCredentials part lists per-instance logons.
 */
using System.Threading.Tasks;
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Metadata;

namespace Replay.Common.Contracts.Metadata.Oracle
{
    /// <summary>
    /// Gathers a host's Oracle metadata and checks instance credentials.
    /// </summary>
    public interface IOracleMetadataService
    {
        OracleMetadata GetOracleMetadata(MetadataCredentials metadataCredentials);

        OracleSummaryMetadata GetOracleSummaryMetadata(MetadataCredentials metadataCredentials);

        Task<OracleMetadata> GetOracleMetadataAsync(MetadataCredentials metadataCredentials);

        Task<OracleSummaryMetadata> GetOracleSummaryMetadataAsync(MetadataCredentials metadataCredentials);

        /// <summary>
        /// Checks one InstanceCredentials, the item type of that list, and returns a bool.
        /// </summary>
        bool VerifyInstanceCredentials(InstanceCredentials instanceCredentials);

        StringCollection GetTnsNames(string oracleHomeName);
    }
}
