using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Common.Contracts.Metadata.Oracle
{
    /// <summary>
    /// An archived redo log of an Oracle database.
    /// </summary>
    public class OracleArchiveLogFile
    {
        public string Path { get; set; }

        public long SequenceNumber { get; set; }

        public long Blocks { get; set; }

        public long BlockSize { get; set; }

        public long FileSize { get; set; }

        public VolumeName PathVolume { get; set; }
    }
}
