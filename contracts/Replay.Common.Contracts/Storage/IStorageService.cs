using System;
using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Common.Contracts.Storage
{
    /// <summary>
    /// The machine's disks and volumes: their metadata, and raw access to them.
    /// </summary>
    public interface IStorageService : IDisposable
    {
        IStorageMetadata GetMetadata(bool includeReplayVirtualDisks = false, bool includeNonSnapableVolumes = false, bool force = false, bool autoMount = false);

        IVolume OpenVolume(VolumeName name);

        IDisk OpenDisk(IDiskMetadata diskMetadata);

        string GetVolumeDisplayName(VolumeName name);

        string GetVolumePrimaryMountPoint(VolumeName name);
    }
}
