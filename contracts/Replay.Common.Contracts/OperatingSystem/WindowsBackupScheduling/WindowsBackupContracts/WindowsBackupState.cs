namespace Replay.Common.Contracts.OperatingSystem.WindowsBackupScheduling.WindowsBackupContracts
{
    /// <summary>
    /// The outcome of the last backup, or why there is none.
    /// </summary>
    public enum WindowsBackupState
    {
        Unknown,
        Success,
        Failed,
        NotConfigured,
        NoBackupFeature,
        Disabled,
        Other
    }
}
