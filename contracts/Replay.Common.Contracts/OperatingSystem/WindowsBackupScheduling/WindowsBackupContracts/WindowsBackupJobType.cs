namespace Replay.Common.Contracts.OperatingSystem.WindowsBackupScheduling.WindowsBackupContracts
{
    /// <summary>
    /// The kind of a Windows Server Backup job, named as Get-WBJob reports it.
    /// </summary>
    public enum WindowsBackupJobType
    {
        None,
        Backup,
        Recovery
    }
}
