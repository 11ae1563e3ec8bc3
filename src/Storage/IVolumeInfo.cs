namespace Replay.Common.Implementation.Storage
{
    using System.Collections.Generic;
    using Replay.Common.Contracts.Storage.Win32Api;
    using Replay.Common.Contracts.Win32Api;
    using Replay.Common.Contracts.Win32Api.NativeTypes;

    /// <summary>Represents the contract for a VolumeInfo.</summary>
    public interface IVolumeInfo
    {
        /// <summary>Gets the volume name.</summary>
        string Name { get; }

        /// <summary>Gets the volume device name (`\\?\GLOBALROOT\Device\HarddiskVolume1`).</summary>
        string DeviceName { get; }

        /// <summary>Gets the serial number.</summary>
        long SerialNumber { get; }

        /// <summary>Gets the primary mount point.</summary>
        /// <remarks>Sometimes Windows does not return a mount point for a volume.</remarks>
        string PrimaryMountPoint { get; }

        /// <summary>Gets the access paths.</summary>
        /// <remarks>Includes the primary mount point plus any alternative mount points.</remarks>
        IEnumerable<string> AccessPaths { get; }

        /// <summary>Gets the volume label.</summary>
        string Label { get; }

        /// <summary>Gets the volume capacity.</summary>
        ulong Capacity { get; }

        /// <summary>Gets the volume free space.</summary>
        ulong FreeSpace { get; }

        /// <summary>Gets the allocation unit size.</summary>
        ulong AllocationUnitSize { get; }

        /// <summary>Gets the total allocation units.</summary>
        uint TotalAllocationUnits { get; }

        /// <summary>Gets the available allocation units.</summary>
        uint AvailableAllocationUnits { get; }

        /// <summary>Gets a value indicating whether this volume is boot volume or not.</summary>
        /// <remarks>Requires NTFS.</remarks>
        bool IsBoot { get; }

        /// <summary>Gets a value indicating whether this volume is a system volume or not.</summary>
        /// <remarks>Requires NTFS.</remarks>
        bool IsSystem { get; }

        /// <summary>Gets a value indicating whether this volume is simple or not.</summary>
        bool IsSimple { get; }

        /// <summary>Gets a value indicating whether this volume is a mounted volume.</summary>
        bool IsMount { get; }

        /// <summary>Gets the volume's drive type.</summary>
        DriveType DriveType { get; }

        /// <summary>Gets all volume's disks numbers.</summary>
        ICollection<uint> DisksNumbers { get; }

        /// <summary>Gets the extended volume information.</summary>
        /// <remarks>May be invalid for certain types of volumes see <see cref="IsSimple" /> to determine if volume information is valid.</remarks>
        IVolumeDiskExtents DiskExtents { get; }

        /// <summary>Determines whether this volume  is bootable or not.</summary>
        bool HasBootIndicator { get; }

        /// <summary>Updates the partition information for this volume.</summary>
        /// <param name="partitions">The partition information.</param>
        void UpdatePartitionInfo(IEnumerable<PartitionInfo> partitions);

        /// <summary>Given a range inside the volume, returns the offset(s) within the coresponding disk(s)</summary>
        /// <param name="volumeLogicalOffset">Volume offset and length, in bytes.</param>
        /// <returns>An <see cref="IVolumePhysicalOffsets"/> object that represents the mapping(s) of volume offsets to the corresponding disk(s).</returns>
        IVolumePhysicalOffsets TranslateLogicalRangeToPhysical(VolumeLogicalOffset volumeLogicalOffset);

        /// <summary>Given an offset within a physical disk, returns the offset(s) within the volume.</summary>
        /// <param name="physicalOffsetBytes">Disk offset, in bytes.</param>
        /// <returns>A <see cref="VolumeLogicalOffset" /> that satisfies passed arguments, or <see cref="null"/>.</returns>
        /// <remarks>This method only works for Disk Extents other than <see cref="BaseDiskExtentType.Gpt"/>.</remarks>
        VolumeLogicalOffset GetVolumeLogicalOffsets(VolumePhysicalOffset physicalOffsetBytes);
    }
}
