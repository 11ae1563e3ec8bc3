using System;

namespace Replay.Common.Implementation.Virtualization
{
    /// <summary>
    /// The driver's flags of an offline volume, as IOfflineDriverVolume.GetFlags/SetFlags pass
    /// them; Enabled and Clean have the bits of VolumeStateFlagsLinux.
    /// </summary>
    [Flags]
    public enum P2VVolumeFlags : uint
    {
        None = 0,
        Enabled = 0x1,
        Clean = 0x2,
        DeactivatedAsSecondary = 0x4,
    }
}
