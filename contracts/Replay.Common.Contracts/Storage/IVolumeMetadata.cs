using System.Collections.Generic;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Storage.Win32Api;

namespace Replay.Common.Contracts.Storage
{
    /// <summary>
    /// A volume: names, sizes in bytes, file system, role, its disks and where its clusters lie on
    /// them. Initialize runs once all disks and volumes of the enumeration are known.
    /// </summary>
    public interface IVolumeMetadata
    {
        VolumeName Name { get; }

        string DeviceName { get; }

        long SerialNumber { get; }

        string PrimaryMountPoint { get; }

        IEnumerable<string> AccessPaths { get; }

        string Label { get; }

        string DisplayName { get; }

        ulong Capacity { get; }

        ulong FreeSpace { get; }

        ulong AllocationUnitSize { get; }

        ulong RawPartitionTotalSize { get; }

        uint VolumeIndex { get; }

        FileSystemType FileSystem { get; }

        bool IsBoot { get; }

        bool IsSystem { get; }

        bool IsSimple { get; }

        bool IsNotSuitableForVss { get; }

        bool IsReadOnly { get; }

        bool HasBootIndicator { get; }

        ICollection<IDiskMetadata> Disks { get; }

        IVolumeDiskExtents DiskExtents { get; }

        void Initialize();

        ICollection<LogicalToPhysicalMapping> TranslateLogicalRangeToPhysical(ulong clusterOffset, ulong clusterLength);
    }
}
