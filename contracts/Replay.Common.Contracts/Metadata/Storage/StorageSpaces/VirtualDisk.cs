/*
 * Holds one Storage Spaces virtual disk's properties and, in DiskNumbers, the numbers of the disks
 * it appears as. A StoragePool's VirtualDisks list holds these objects. Enum fields carry the
 * 16-bit CIM numbers, and OperationalStatus is an array of them.
 */
using System.Collections.Generic;

namespace Replay.Common.Contracts.Metadata.Storage.StorageSpaces
{
    /// <summary>
    /// An MSFT_VirtualDisk row and the numbers of the disks it appears as.
    /// </summary>
    public class VirtualDisk : StorageObject
    {
        public VirtualDiskAccess Access { get; set; }

        public ulong AllocatedSize { get; set; }

        public DetachedReason DetachedReason { get; set; }

        public ulong FootprintOnPool { get; set; }

        public string FriendlyName { get; set; }

        /// <summary>
        /// Left unset, this is Healthy (0), not Unknown, because an enum field starts at zero
        /// whatever its DefaultValue attribute says.
        /// </summary>
        public HealthStatus HealthStatus { get; set; }

        public ulong Interleave { get; set; }

        public bool IsDeduplicationEnabled { get; set; }

        public bool IsEnclosureAware { get; set; }

        public bool IsManualAttach { get; set; }

        public bool IsSnapshot { get; set; }

        public ulong LogicalSectorSize { get; set; }

        public string Name { get; set; }

        public VirtualDiskNameFormat NameFormat { get; set; }

        public ushort NumberOfAvailableCopies { get; set; }

        public ushort NumberOfColumns { get; set; }

        public ushort NumberOfDataCopies { get; set; }

        /// <summary>
        /// Null until set, as with any array property.
        /// </summary>
        public OperationalStatus[] OperationalStatus { get; set; }

        public ParityLayout ParityLayout { get; set; }

        public ushort PhysicalDiskRedundancy { get; set; }

        public ulong PhysicalSectorSize { get; set; }

        public ProvisioningType ProvisioningType { get; set; }

        public bool RequestNoSinglePointOfFailure { get; set; }

        public ulong Size { get; set; }

        /// <summary>
        /// Kept as a raw number; there is no enum for it.
        /// </summary>
        public ushort UniqueIdFormat { get; set; }

        public VirtualDiskUsage Usage { get; set; }

        public ulong WriteCacheSize { get; set; }

        /// <summary>
        /// Get-only and created empty, and filled with Add. Its uint numbers are of the same kind
        /// as Disk.DiskNumber and Volume.DiskNumbers.
        /// </summary>
        public List<uint> DiskNumbers { get; } = new List<uint>();
    }
}
