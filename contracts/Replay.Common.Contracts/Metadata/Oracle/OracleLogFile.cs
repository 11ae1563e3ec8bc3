/*
 * Records one redo log member: its group, path, type, status, recovery flag and volume.
 */
using Replay.Common.Contracts.Metadata.Oracle.Enums;
using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Common.Contracts.Metadata.Oracle
{
    /// <summary>
    /// A redo log member of an Oracle database.
    /// </summary>
    public class OracleLogFile
    {
        /// <summary>
        /// Members sharing a GroupId belong to one redo log group.
        /// </summary>
        public long GroupId { get; set; }

        public string Path { get; set; }

        public OracleLogFileType Type { get; set; }

        public OracleLogFileStatus Status { get; set; }

        public bool IsRecovery { get; set; }

        public VolumeName PathVolume { get; set; }
    }
}
