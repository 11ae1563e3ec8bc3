namespace Replay.Common.Contracts.WmiApi.Environment.BcdStorageMetadata
{
    /// <summary>
    /// Where the system BCD store points its recovery and memory diagnostic entries.
    /// </summary>
    public class BcdMetadata
    {
        public RecoveryVolumeMetadata RecoveryVolumeMetadata { get; set; }

        public MemoryDiagnosticMetadata MemoryDiagnosticMetadata { get; set; }
    }
}
