using System;

namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// The progress of one volume's export, and why it failed, if it did.
    /// </summary>
    public class VolumeExportStatus
    {
        public ulong BytesToProcess { get; set; }

        public ulong BytesProcessed { get; set; }

        public ExportPhase ExportPhase { get; set; }

        public Exception FailureReason { get; set; }
    }
}
