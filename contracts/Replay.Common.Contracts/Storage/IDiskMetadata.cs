using System;
using System.Collections.Generic;
using Replay.Common.Containers.Contracts.Collections;
using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Common.Contracts.Storage
{
    /// <summary>
    /// A physical disk: identity, geometry, the sectors holding partitioning metadata (one bit per
    /// sector) and the volumes on it.
    /// </summary>
    public interface IDiskMetadata
    {
        string Name { get; }

        uint Number { get; }

        Guid Id { get; }

        uint Signature { get; }

        bool IsDynamic { get; }

        bool IsReadOnly { get; }

        bool IsOnline { get; }

        ulong Capacity { get; }

        ulong BytesPerSector { get; }

        uint SectorsPerTrack { get; }

        uint TracksPerCylinder { get; }

        IBitmap MetadataSectors { get; }

        PartitionStyle PartitionStyle { get; }

        StorageBusType BusType { get; }

        IEnumerable<IDiskArea> DiskAreas { get; }

        ICollection<IVolumeMetadata> GetVolumes();
    }
}
