namespace Replay.Common.Implementation.OperatingSystem
{
    /// <summary>
    /// Describes whether a volume should automatically be mounted upon arrival.
    /// </summary>
    public enum DiskAutoMountState
    {
        /// <summary>
        /// Auto-mounting is enabled; indicated by an absence of the NoDefaultDriveLetter flag.
        /// </summary>
        Enabled,

        /// <summary>
        /// Auto-mounting is disabled; indicated by the presence of the NoDefaultDriveLetter flag.
        /// </summary>
        Disabled
    }
}
