using System;

namespace Replay.Common.Implementation.Virtualization
{
    /// <summary>
    /// The driver's state flags of an offline volume. Enabled and Clean are the driver's volume
    /// state bits (as VolumeStateFlagsLinux numbers them); DeactivatedAsSecondary takes the next
    /// bit, its number being unknown.
    /// </summary>
    [Flags]
    public enum P2VVolumeFlags : uint
    {
        None = 0,
        Enabled = 1 << 0,
        Clean = 1 << 1,
        DeactivatedAsSecondary = 1 << 5
    }
}
