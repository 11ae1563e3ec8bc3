using System;
using Replay.Common.Contracts.PowerShellExecution;

namespace Replay.Common.Contracts.OperatingSystem.WindowsBackupScheduling.WindowsBackupContracts
{
    /// <summary>
    /// A Windows Server Backup job, read from the object Get-WBJob writes.
    /// </summary>
    public class WindowsBackupJob
    {
        [PowerShellProperty("JobType")]
        public WindowsBackupJobType JobType { get; set; }

        [PowerShellProperty("StartTime")]
        public DateTime StartTime { get; set; }

        [PowerShellProperty("EndTime")]
        public DateTime EndTime { get; set; }

        /// <summary>
        /// The job's result code as text; "0" is success.
        /// </summary>
        [PowerShellProperty("HResult")]
        public string HRResult { get; set; }

        [PowerShellProperty("ErrorDescription")]
        public string ErrorDescription { get; set; }

        [PowerShellProperty("FailureLogPath")]
        public string FailureLogPath { get; set; }
    }
}
