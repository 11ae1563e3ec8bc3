/*
 * Declares the builder that fills a target machine from source storage. It extends the
 * volume-and-disk worker with these steps: bitmaps choosing which disk sectors and which volume
 * blocks are copied, per-disk and per-volume custom metadata strings, fixes to the geometry in the
 * master boot record and the boot sectors, writing post-processing changes, and snapshot, removal
 * and cleanup of the machine.
 */
using System;
using System.Collections.Generic;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Storage;
using Replay.Common.Contracts.VolumesAndDisksWorker;

namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// Builds a target virtual machine from source disks and volumes: which sectors and 8 KiB
    /// blocks to copy, the copy itself (Start), then the fixes made after it.
    /// </summary>
    public interface IVirtualMachineBuilder : IVolumesAndDisksWorker
    {
        /// <summary>
        /// When forceRecreate is set, the disk is re-created even though it already exists;
        /// sectorsToCopy marks that disk's sectors.
        /// </summary>
        void SetDiskSectorsToCopy(IDiskMetadata diskMetadata, bool forceRecreate, IDisk disk, IBitmap sectorsToCopy);

        void SetVolumeBlocksToCopy(IVolumeMetadata volumeMetadata, IVolume volume, IBitmap blocksToCopy);

        string GetDiskCustomMetadata(IDiskMetadata diskMetadata);

        void SetDiskCustomMetadata(IDiskMetadata diskMetadata, string customMetadata);

        string GetVolumeCustomMetadata(IVolumeMetadata volumeMetadata);

        void SetVolumeCustomMetadata(IVolumeMetadata volumeMetadata, string customMetadata);

        void CorrectDiskGeometryOnMasterBootRecord(IDiskMetadata disk);

        void CorrectDiskGeometryOnBootSector(IVolumeMetadata volume, VolumeName mountPoint);

        /// <summary>
        /// Takes the same blocksToCopy bitmap given to SetVolumeBlocksToCopy, together with the
        /// driver change log file's logical extents as pairs of 64-bit values.
        /// </summary>
        void WritePostProcessingChangesToVolume(IVolumeMetadata volumeMetadata, IVolume volume,
            IEnumerable<Tuple<ulong, ulong>> driverChangeLogFileLogicalExtents, IBitmap blocksToCopy);

        void TakeSnapshot();

        void ClearSnapshot();

        void RemoveMachine();

        void DeleteCorruptedDisks();
    }
}
