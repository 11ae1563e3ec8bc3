using System.Collections.Generic;

namespace Replay.Common.Contracts.VirtualDiskDriver
{
    /// <summary>
    /// Decides whether a volume image may be mounted with the given flags next to the existing mounts.
    /// </summary>
    public interface IVolumeImageMountabilityValidator
    {
        bool Validate(string volumeImageId, MountFlags mountFlags, IEnumerable<IVirtualDiskDriverMount> existingMounts);
    }
}
