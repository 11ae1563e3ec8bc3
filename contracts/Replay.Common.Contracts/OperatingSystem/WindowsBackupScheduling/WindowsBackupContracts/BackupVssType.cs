namespace Replay.Common.Contracts.OperatingSystem.WindowsBackupScheduling.WindowsBackupContracts
{
    /// <summary>
    /// The VSS backup kind wbadmin is told to make (-vssFull or -vssCopy).
    /// </summary>
    public enum BackupVssType
    {
        VssFull,
        VssCopy
    }
}
