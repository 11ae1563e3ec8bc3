using System;

namespace Replay.Common.Contracts.OperatingSystem.WindowsBackupScheduling.WindowsBackupContracts
{
    /// <summary>
    /// The last backup as shown to the user: its state and times, where it went, and what to do
    /// about a problem.
    /// </summary>
    public class WindowsBackupSummary
    {
        public WindowsBackupState BackupState { get; set; }

        public DateTime StartTime { get; set; }

        public DateTime EndTime { get; set; }

        public string BackupLocation { get; set; }

        public string ErrorDetails { get; set; }

        public string RecommendedUserAction { get; set; }
    }
}
