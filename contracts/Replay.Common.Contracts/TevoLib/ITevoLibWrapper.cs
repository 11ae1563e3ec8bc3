using System.Collections.Generic;
using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Common.Contracts.TevoLib
{
    /// <summary>
    /// The product's volume driver library.
    /// </summary>
    public interface ITevoLibWrapper
    {
        /// <summary>The cluster shared volumes of the node.</summary>
        IEnumerable<CsvVolumeInfo> CsvEnumVolumes();

        /// <summary>The driver flags (P2V volume flags) of an offline volume mounted at mountPoint.</summary>
        uint GetFlagsInOfflineVolume(string mountPoint);

        void SetFlagsInOfflineVolume(string mountPoint, uint flags);

        void SetFailoverFileClean(string mountPoint);

        void SetEpochInOfflineVolume(string mountPoint, uint newEpochNumber, uint previousEpochNumber);

        /// <summary>The volumes of the virtual-disk driver (kernel names).</summary>
        IEnumerable<VolumeName> EnumerateVirtualDiskVolumes();

        QueryVolumeOutput QueryVirtualDiskVolume(VolumeName volumeName);

        /// <summary>
        /// Mounts an epoch of a volume image that the Replay Engine at address:port serves;
        /// address is the IPv4 address bytes in memory order.
        /// </summary>
        void MountReplay(
            uint address,
            ushort port,
            string volumeImageId,
            uint epochNumber,
            uint startEpochNumber,
            ushort mountFlags,
            string driveLetter,
            string securityProvider,
            string domain,
            string username,
            string password,
            uint reserved,
            out VolumeName volumeName,
            out string mountPoint);

        void DismountVirtualDiskVolume(VolumeName volumeName);

        void DismountAllVirtualDiskVolumes();
    }
}
