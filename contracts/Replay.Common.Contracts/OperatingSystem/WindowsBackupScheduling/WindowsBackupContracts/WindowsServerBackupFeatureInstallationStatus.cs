namespace Replay.Common.Contracts.OperatingSystem.WindowsBackupScheduling.WindowsBackupContracts
{
    /// <summary>
    /// The result of installing the Windows Server Backup feature.
    /// </summary>
    public enum WindowsServerBackupFeatureInstallationStatus
    {
        Unknown,
        Success,
        SuccessRestartNeeded,
        Failed,
        FeatureCurrentlyInstalled
    }
}
