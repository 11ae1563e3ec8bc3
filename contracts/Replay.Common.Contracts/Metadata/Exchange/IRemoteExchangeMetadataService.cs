using System.Collections.Generic;
using System.Threading.Tasks;

namespace Replay.Common.Contracts.Metadata.Exchange
{
    /// <summary>
    /// Reads the Exchange server of a remote host over WMI and the directory. Failures are
    /// reported in the results, not thrown.
    /// </summary>
    public interface IRemoteExchangeMetadataService
    {
        ExchangeMetadata GetExchangeMetadata(string host, IEnumerable<string> guestAddresses, MetadataCredentials metadataCredentials);

        Task<ExchangeMetadata> GetExchangeMetadataAsync(string host, IEnumerable<string> guestAddresses, MetadataCredentials metadataCredentials);

        ExchangeMetadata GetExchangeSummaryMetadata(string host, MetadataCredentials metadataCredentials);

        Task<ExchangeMetadata> GetExchangeSummaryMetadataAsync(string host, MetadataCredentials metadataCredentials);

        ExchangeDatabaseAvailabilityGroup GetDatabaseAvailabilityGroupInternal(BaseCredentials baseCredentials, ExchangeServer extendedMetadata, string domainControllerAddress);
    }
}
