using System.Collections.Generic;
using System.Threading.Tasks;

namespace Replay.Common.Contracts.Metadata.Sql
{
    /// <summary>
    /// Reads the SQL Server metadata of a host, and tests a connection to one of its instances.
    /// </summary>
    public interface IRemoteSqlMetadataService
    {
        void TestSqlConnection(string host, string instanceName, MetadataCredentials metadataCredentials, SqlClusterMetadata sqlClusterMetadata);

        SqlMetadata GetSqlMetadata(string host, MetadataCredentials metadataCredentials, SqlClusterMetadata sqlClusterMetadata);

        Task<SqlMetadata> GetSqlMetadataAsync(string host, MetadataCredentials metadataCredentials, SqlClusterMetadata sqlClusterMetadata);

        SqlMetadata GetVirtualSqlMetadata(string host, IEnumerable<VirtualInstanceCredentials> instancesCredentials);

        SqlSummaryMetadata GetSqlSummaryMetadata(string host);

        Task<SqlSummaryMetadata> GetSqlSummaryMetadataAsync(string host);
    }
}
