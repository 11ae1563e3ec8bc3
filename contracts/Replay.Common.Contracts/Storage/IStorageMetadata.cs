/*
 * Contract for one enumeration of the machine's disks and volumes, linked back to the
 * IStorageService that produced it. Refresh takes the same four flags as
 * IStorageService.GetMetadata, and the collections belong to this enumeration.
 */
using System;
using System.Collections.Generic;
using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Common.Contracts.Storage
{
    /// <summary>
    /// One enumeration of the machine's disks and volumes; disposing releases it.
    /// </summary>
    public interface IStorageMetadata : IDisposable
    {
        IStorageService StorageService { get; }

        ICollection<IDiskMetadata> Disks { get; }

        ICollection<IVolumeMetadata> Volumes { get; }

        /// <summary>
        /// Known only by VolumeName, not as IVolumeMetadata.
        /// </summary>
        ICollection<VolumeName> InaccessibleVolumes { get; }

        void RemoveVolume(IVolumeMetadata volume);

        /// <summary>
        /// force and autoMount default to false, as they do in GetMetadata.
        /// </summary>
        void Refresh(bool includeReplayVirtualDisks, bool includeNonSnapableVolumes, bool force = false, bool autoMount = false);

        /// <summary>
        /// A readable text dump of the enumeration.
        /// </summary>
        string PrettyPrint();
    }
}
