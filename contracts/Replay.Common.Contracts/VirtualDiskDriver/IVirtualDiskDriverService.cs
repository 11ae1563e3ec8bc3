using System.Collections.Generic;
using System.Net;

namespace Replay.Common.Contracts.VirtualDiskDriver
{
    /// <summary>
    /// Mounts recovery points of the Replay Engine as local volumes through the virtual-disk driver.
    /// </summary>
    public interface IVirtualDiskDriverService
    {
        bool IsDriverInstalled { get; }

        IEnumerable<IVirtualDiskDriverMount> GetMounts(bool useTimeout = false);

        IVirtualDiskDriverMount Mount(IPAddress replayServerAddress, ushort replayServerPortNumber, string volumeImageId, uint epochNumber,
            uint startEpochNumber, MountFlags mountFlags, string driveLetter, string securityProvider, NetworkCredential credential);

        /// <summary>As Mount, but the mount waits up to the configured timeout for its mount point.</summary>
        IVirtualDiskDriverMount MountWithTimeout(IPAddress replayServerAddress, ushort replayServerPortNumber, string volumeImageId, uint epochNumber,
            uint startEpochNumber, MountFlags mountFlags, string driveLetter, string securityProvider, NetworkCredential credential);

        void DismountAll();
    }
}
