namespace Replay.Common.Implementation.OperatingSystem.Provisioning
{
    /// <summary>
    /// This class defines the constants or names relating to perc configuration
    /// </summary>
    public static class PercConstants
    {
        /// <summary>
        /// These names label disk groups, so changing one breaks matching with groups already
        /// created.
        /// </summary>
        public const string RepositoryGroupName = "REPO";
        public const string VirtualReservedGroupName = "VM";
        public const string WinBackupGroupName = "WINBCK";
        public const string RasrGroupName = "BMR";
    }

    /// <remarks>
    /// From WINIOCTL.H
    /// </remarks>
    enum DiskAutoMountState
    {
        /// <summary>
        /// Values mirror the native constants and must stay numeric as written.
        /// </summary>
        Enabled = 0,
        Disabled = 1,
    }
}
