using Replay.Common.Contracts.Metadata.Exchange;
using Replay.Common.Contracts.Metadata.Oracle;
using Replay.Common.Contracts.Metadata.Sql;
using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Common.Contracts.Metadata.VolumeGroups
{
    /// <summary>
    /// The application objects that lie on one volume; each part is null when that application
    /// is not installed.
    /// </summary>
    public class VolumeComponents
    {
        public VolumeName VolumeName { get; set; }

        public ExchangeComponents ExchangeComponents { get; set; }

        public SqlServerComponents SqlServerComponents { get; set; }

        public OracleComponents OracleComponents { get; set; }
    }
}
