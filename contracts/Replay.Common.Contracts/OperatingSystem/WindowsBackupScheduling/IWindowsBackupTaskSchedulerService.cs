using Replay.Common.Contracts.OperatingSystem.WindowsBackupScheduling.WindowsBackupContracts;

namespace Replay.Common.Contracts.OperatingSystem.WindowsBackupScheduling
{
    /// <summary>
    /// Schedules the appliance's Windows Server Backup as a Task Scheduler task and reports on its
    /// jobs.
    /// </summary>
    public interface IWindowsBackupTaskSchedulerService
    {
        void CreateBackupTask(WindowsBackupScheduleTaskConfiguration backupTaskConfiguration);

        WindowsBackupJob GetLastBackupJob();

        WindowsBackupJob GetCurrentBackupJob();

        WindowsBackupSummary GetLastBackupSummary();

        void RemoveBackupTasks();

        void ForceBackupTask();

        bool IsWindowsBackupFeatureEnabled();

        void EnableWindowsServerBackupFeature();

        WindowsServerBackupFeatureDetails GetWindowsServerBackupFeatureDetails();
    }
}
