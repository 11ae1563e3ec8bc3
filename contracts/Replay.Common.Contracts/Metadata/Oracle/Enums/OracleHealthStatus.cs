using System;

namespace Replay.Common.Contracts.Metadata.Oracle.Enums
{
    /// <summary>
    /// The problems found on a host's Oracle installation; Ok when none.
    /// </summary>
    [Flags]
    public enum OracleHealthStatus
    {
        Ok = 0,
        Unknown = 1,
        ApplicationError = 2,
        InstanceIsNotRunning = 4,
        TnsListenerServiceIsNotRunning = 8,
        VssWriterServiceIsNotRunning = 16,
        NoAccessToDatabaseInformation = 32,
        DatabaseIsInBackupMode = 64,
        DatabaseIsNotAvailable = 128,
        MinorIssuesDetected = 256
    }
}
