/*
 * Records one data file: its Oracle file number, path, block and file sizes, status and volume.
 */
using Replay.Common.Contracts.Metadata.Oracle.Enums;
using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Common.Contracts.Metadata.Oracle
{
    /// <summary>
    /// A data file of an Oracle database.
    /// </summary>
    public class OracleDataFile
    {
        public int FileId { get; set; }

        public string Path { get; set; }

        public long BlockSize { get; set; }

        public long FileSize { get; set; }

        public OracleDataFileStatus Status { get; set; }

        /// <summary>
        /// The volume the Path above lies on.
        /// </summary>
        public VolumeName PathVolume { get; set; }
    }
}
