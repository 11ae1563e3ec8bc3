namespace Replay.Common.Contracts.Metadata.Sql.Base
{
    /// <summary>
    /// A data file of a file group: its path (resolved to the underlying volume), the path to
    /// show, its volume, its size in bytes and whether it is the database's primary file.
    /// </summary>
    public class DataFile
    {
        public string Path { get; set; }

        public string DisplayPath { get; set; }

        public Storage.VolumeName PathVolume { get; set; }

        public ulong Size { get; set; }

        public bool IsPrimary { get; set; }
    }
}
