using System.Collections.Generic;

namespace Replay.Common.Contracts.OperatingSystem.WindowsBackupScheduling.WindowsBackupContracts
{
    /// <summary>
    /// What a backup writes where: the target volume, the volumes to include (as wbadmin names them,
    /// and as they are shown), and the kind of backup.
    /// </summary>
    public class WindowsBackupConfiguration
    {
        public WindowsBackupConfiguration()
        {
            AdditionalVolumesToInclude = new List<string>();
            AdditionalVolumesToIncludePrettyPrint = new List<string>();
        }

        public string TargetBackupVolume { get; set; }

        public string TargetBackupVolumePrettyPrint { get; set; }

        public IList<string> AdditionalVolumesToInclude { get; }

        public IList<string> AdditionalVolumesToIncludePrettyPrint { get; }

        public BackupVssType BackupVssType { get; set; }

        /// <summary>
        /// Whether the backup holds what a bare metal restore needs (wbadmin -allCritical).
        /// </summary>
        public bool IsBmrBackup { get; set; }

        public bool IsSystemState { get; set; }
    }
}
