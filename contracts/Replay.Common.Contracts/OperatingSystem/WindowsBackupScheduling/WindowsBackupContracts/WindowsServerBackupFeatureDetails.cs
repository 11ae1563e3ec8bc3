namespace Replay.Common.Contracts.OperatingSystem.WindowsBackupScheduling.WindowsBackupContracts
{
    /// <summary>
    /// The state of the Windows Server Backup feature after an install, and why it failed.
    /// </summary>
    public class WindowsServerBackupFeatureDetails
    {
        public WindowsServerBackupFeatureInstallationStatus Status { get; set; }

        public string ErrorDescription { get; set; }
    }
}
