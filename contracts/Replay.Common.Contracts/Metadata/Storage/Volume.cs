using System.Collections.ObjectModel;
using Replay.Common.Contracts.Metadata.Storage.Quota;
using Replay.Common.Contracts.Storage;
using Replay.Common.Contracts.Win32Api.NativeTypes;

namespace Replay.Common.Contracts.Metadata.Storage
{
    /// <summary>
    /// A volume as the agent's metadata records it; sizes in bytes.
    /// </summary>
    public class Volume
    {
        public VolumeName Name { get; set; }

        /// <summary>Cluster size in bytes.</summary>
        public ulong AllocationUnitSize { get; set; }

        public string DeviceId { get; set; }

        public string DisplayName { get; set; }

        public string Label { get; set; }

        /// <summary>Where the volume is mounted, the primary mount point first.</summary>
        public MountPointsCollection MountPoints { get; set; }

        public FileSystemType FileSystem { get; set; }

        public PartitionType PartitionType { get; set; }

        public long SerialNumber { get; set; }

        public uint VolumeIndex { get; set; }

        public ulong FormattedCapacity { get; set; }

        public ulong RawCapacity { get; set; }

        public ulong UsedCapacity { get; set; }

        public bool IsBoot { get; set; }

        public bool IsSystem { get; set; }

        public bool IsSimple { get; set; }

        public bool IsReadOnly { get; set; }

        public bool IsNotSuitableForVss { get; set; }

        public bool HasBootIndicator { get; set; }

        public bool HasPageFile { get; set; }

        public bool IsDeduplicationEnabled { get; set; }

        public bool IsSingleInstanceStorageEnabled { get; set; }

        public bool IsStorageSpaces { get; set; }

        /// <summary>True when the running service's executable lies on this volume.</summary>
        public bool ContainsRunningService { get; set; }

        public QuotaSetting Quota { get; set; }

        /// <summary>The numbers of the disks the volume lies on.</summary>
        public Collection<uint> DiskNumbers { get; set; } = new Collection<uint>();
    }
}
