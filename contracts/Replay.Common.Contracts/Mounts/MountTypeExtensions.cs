using Replay.Common.Contracts.VirtualDiskDriver;

namespace Replay.Common.Contracts.Mounts
{
    public static class MountTypeExtensions
    {
        /// <summary>The virtual-disk driver's flags for a mount type.</summary>
        public static MountFlags ToMountFlags(this MountType mountType)
        {
            return mountType == MountType.Writable ? MountFlags.Writable : MountFlags.None;
        }
    }
}
