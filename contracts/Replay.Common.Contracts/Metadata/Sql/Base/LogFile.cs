namespace Replay.Common.Contracts.Metadata.Sql.Base
{
    /// <summary>
    /// A database's log file: its path (resolved to the underlying volume), the path to show,
    /// its volume and its size in bytes.
    /// </summary>
    public class LogFile
    {
        public string Path { get; set; }

        public string DisplayPath { get; set; }

        public Storage.VolumeName PathVolume { get; set; }

        public ulong Size { get; set; }
    }
}
