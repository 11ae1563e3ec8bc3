using System;

namespace Replay.Common.Contracts.VirtualDiskDriver
{
    /// <summary>
    /// Flags of a virtual-disk mount, as the driver takes them (16 bits).
    /// </summary>
    [Flags]
    public enum MountFlags : ushort
    {
        None = 0,
        Writable = 0x1,
    }
}
