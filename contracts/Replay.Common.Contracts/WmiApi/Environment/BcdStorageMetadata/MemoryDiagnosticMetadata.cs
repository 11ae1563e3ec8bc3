namespace Replay.Common.Contracts.WmiApi.Environment.BcdStorageMetadata
{
    /// <summary>
    /// The device of the memory diagnostic application.
    /// </summary>
    public class MemoryDiagnosticMetadata
    {
        public string DeviceDiskPath { get; set; }
    }
}
