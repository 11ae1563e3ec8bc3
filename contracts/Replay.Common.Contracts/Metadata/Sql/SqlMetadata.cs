using System.Collections.ObjectModel;
using WCFClientBase;

namespace Replay.Common.Contracts.Metadata.Sql
{
    /// <summary>
    /// The SQL Server instances of a machine. MetadataError holds what stopped the list being read.
    /// </summary>
    public class SqlMetadata
    {
        public Collection<Instance> Instances { get; set; } = new Collection<Instance>();

        public ServerError MetadataError { get; set; }

        /// <summary>True when any instance was found.</summary>
        public bool IsSqlServerInstalled => Instances != null && Instances.Count > 0;
    }
}
