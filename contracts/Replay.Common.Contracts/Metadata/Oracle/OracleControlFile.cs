/*
 * Records one control file's path, block and file sizes, status and the volume it lies on.
 */
using Replay.Common.Contracts.Metadata.Oracle.Enums;
using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Common.Contracts.Metadata.Oracle
{
    /// <summary>
    /// A control file of an Oracle database.
    /// </summary>
    public class OracleControlFile
    {
        public string Path { get; set; }

        public bool IsRecovery { get; set; }

        public long BlockSize { get; set; }

        public OracleControlFileStatus Status { get; set; }

        public long FileSize { get; set; }

        /// <summary>
        /// The volume the Path above lies on.
        /// </summary>
        public VolumeName PathVolume { get; set; }
    }
}
