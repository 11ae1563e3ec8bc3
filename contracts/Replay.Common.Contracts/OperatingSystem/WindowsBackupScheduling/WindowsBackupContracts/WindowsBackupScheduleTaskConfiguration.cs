using System;

namespace Replay.Common.Contracts.OperatingSystem.WindowsBackupScheduling.WindowsBackupContracts
{
    /// <summary>
    /// A backup and its schedule: when (UTC) and how often it runs.
    /// </summary>
    public class WindowsBackupScheduleTaskConfiguration
    {
        public WindowsBackupScheduleTaskConfiguration()
        {
            BackupConfiguration = new WindowsBackupConfiguration();
        }

        public WindowsBackupConfiguration BackupConfiguration { get; set; }

        public WindowsBackupTaskType BackupTaskType { get; set; }

        public DateTime BackupDateTimeUtc { get; set; }

        /// <summary>
        /// The day a weekly backup runs on.
        /// </summary>
        public DayOfWeek? DayOfWeek { get; set; }

        /// <summary>
        /// Whether this is the default schedule a reset puts back.
        /// </summary>
        public bool IsDefaultConfiguration { get; set; }
    }
}
