/*
 * Records one instance's state, the services it depends on, its home, the database it mounted and
 * any error met while reading it.
 */
using Replay.Common.Contracts.Metadata.Oracle.Enums;
using WCFClientBase;

namespace Replay.Common.Contracts.Metadata.Oracle
{
    /// <summary>
    /// An Oracle instance with what was read of its database.
    /// </summary>
    public class OracleInstance
    {
        public string Name { get; set; }

        public int Index { get; set; }

        public string Version { get; set; }

        public InstanceStatus Status { get; set; }

        public bool IsRunning { get; set; }

        public bool IsTnsListenerServiceRunning { get; set; }

        public bool IsVssWriterServiceRunning { get; set; }

        public string OracleHomePath { get; set; }

        public string OracleHomeName { get; set; }

        public OracleDatabase Database { get; set; }

        /// <summary>
        /// A per-instance error; OracleMetadata also has a host-wide MetadataError.
        /// </summary>
        public ServerError MetadataError { get; set; }
    }
}
