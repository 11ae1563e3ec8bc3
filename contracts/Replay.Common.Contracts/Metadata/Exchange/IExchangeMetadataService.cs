using System.Threading.Tasks;

namespace Replay.Common.Contracts.Metadata.Exchange
{
    /// <summary>
    /// Reads the Exchange server of this machine (or of its cluster) from the service, the files
    /// and the directory. Failures are reported in the results, not thrown.
    /// </summary>
    public interface IExchangeMetadataService
    {
        ExchangeMetadata GetExchangeMetadata(MetadataCredentials metadataCredentials);

        Task<ExchangeMetadata> GetExchangeMetadataAsync(MetadataCredentials metadataCredentials);

        ExchangeMetadata GetExchangeSummaryMetadata(MetadataCredentials metadataCredentials);

        Task<ExchangeMetadata> GetExchangeSummaryMetadataAsync(MetadataCredentials metadataCredentials);

        ExchangeMetadata GetExchangeCluster(MetadataCredentials metadataCredentials);

        Task<ExchangeMetadata> GetExchangeClusterAsync(MetadataCredentials metadataCredentials);

        ExchangeMetadata GetExchangeClusterSummaryMetadata(MetadataCredentials credentials);

        Task<ExchangeMetadata> GetExchangeClusterSummaryMetadataAsync(MetadataCredentials credentials);

        ExchangeMetadata DetectExchange();

        ExchangeDatabaseAvailabilityGroup GetDatabaseAvailabilityGroup(MetadataCredentials metadataCredentials);

        ExchangeDatabaseAvailabilityGroup GetDatabaseAvailabilityGroupInternal(BaseCredentials baseCredentials, ExchangeServer extendedMetadata);
    }
}
