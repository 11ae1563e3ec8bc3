namespace Replay.Common.Contracts.OperatingSystem.WindowsBackupScheduling.WindowsBackupContracts
{
    /// <summary>
    /// How often the backup task runs.
    /// </summary>
    public enum WindowsBackupTaskType
    {
        Daily,
        Weekly,
        Monthly
    }
}
