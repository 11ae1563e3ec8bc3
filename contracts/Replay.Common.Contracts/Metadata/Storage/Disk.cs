using System;
using System.Collections.ObjectModel;
using Replay.Common.Contracts.Metadata.Storage.Area;
using Replay.Common.Contracts.Storage;

namespace Replay.Common.Contracts.Metadata.Storage
{
    /// <summary>
    /// A disk as the agent's metadata records it: identity, geometry, the volumes on it and its
    /// areas (partitions and free space) in order.
    /// </summary>
    public class Disk
    {
        public string Name { get; set; }

        public uint DiskNumber { get; set; }

        public Guid Id { get; set; }

        public ulong Capacity { get; set; }

        public uint BytesPerSector { get; set; }

        public uint SectorsPerTrack { get; set; }

        public uint TracksPerCylinder { get; set; }

        public PartitionStyle PartitionStyle { get; set; }

        public StorageBusType BusType { get; set; }

        public bool IsDynamic { get; set; }

        public bool IsReadOnly { get; set; }

        public bool IsOnline { get; set; }

        public Collection<VolumeName> VolumeNames { get; set; } = new Collection<VolumeName>();

        public Collection<AreaMetadata> Areas { get; set; } = new Collection<AreaMetadata>();
    }
}
