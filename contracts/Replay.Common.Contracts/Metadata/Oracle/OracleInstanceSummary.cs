using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Common.Contracts.Metadata.Oracle
{
    /// <summary>
    /// An Oracle instance found among the local services.
    /// </summary>
    public class OracleInstanceSummary
    {
        public string Name { get; set; }

        public string Version { get; set; }

        public bool IsRunning { get; set; }

        public bool IsVssWriterServiceRunning { get; set; }

        public VolumeName InstallVolume { get; set; }
    }
}
