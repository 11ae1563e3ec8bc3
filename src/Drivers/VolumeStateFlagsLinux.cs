namespace Replay.Common.Implementation.Drivers
{
    /// <summary>
    /// See DriverCommon.h in Linux repository for the definition in Linux
    /// </summary>
    [System.FlagsAttribute]
    public enum VolumeStateFlagsLinux : uint
    {
        None = 0,
        /// <summary>
        /// Low bits are volume states; IsCsv sits apart at bit 16 (65536).
        /// </summary>
        Enabled = 1 << 0,
        Clean = 1 << 1,
        Restoring = 1 << 2,
        RestoreInit = 1 << 3,
        DeltaPrepare = 1 << 4,
        IsCsv = 1 << 16,
    }
}
