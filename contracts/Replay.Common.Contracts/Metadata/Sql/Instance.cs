using Replay.Common.Contracts.Metadata.Sql.Base;
using WCFClientBase;

namespace Replay.Common.Contracts.Metadata.Sql
{
    /// <summary>
    /// The full metadata of a SQL Server instance. MetadataError holds what stopped it being read.
    /// </summary>
    public class Instance : InstanceBase
    {
        public string VersionNumber { get; set; }

        public bool? IsExpress { get; set; }

        public bool? IsCluster { get; set; }

        public string SqlVirtualServerName { get; set; }

        public DatabaseCollection Databases { get; set; } = new DatabaseCollection();

        public ServerError MetadataError { get; set; }
    }
}
