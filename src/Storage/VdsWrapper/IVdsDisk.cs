/*
 * Exposes one disk as the Virtual Disk Service sees it: identity, name, size, sector size, bus and
 * device type, status and partition style, plus its extents and partitions. It also offers the
 * underlying library Disk object and calls to set read-only mode, read the geometry and clear
 * flags.
 */
namespace Replay.Common.Implementation.Storage.VdsWrapper
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using Microsoft.Storage.Vds;

    public interface IVdsDisk
    {
        Guid Id { get; }
        string Name { get; }
        /// <summary>
        /// Capacity and BytesPerSector are both byte counts, so dividing them gives the sector
        /// count. For example, 1,000,204,886,016 / 512 = 1,953,525,168 sectors.
        /// </summary>
        ulong Capacity { get; }
        ulong BytesPerSector { get; }
        uint DeviceType { get; }
        bool IsFixedDisk { get; }
        DiskStatus Status { get; }
        PartitionStyle PartitionStyle { get; }
        StorageBusType BusType { get; }
        ICollection<IVdsDiskExtent> Extents { get; }
        ICollection<IVdsPartition> Partitions { get; }
        Disk VdsApiDisk { get; }
        [SuppressMessage("Microsoft.Naming", "CA1716:IdentifiersShouldNotMatchKeywords", MessageId = "ReadOnly",
            Justification = "stupideset rule in code analysis")]
        void SetReadOnly(bool readOnly);
        [SuppressMessage("Microsoft.Design", "CA1021:AvoidOutParameters", MessageId = "0#",
            Justification = "Need it here")]
        [SuppressMessage("Microsoft.Design", "CA1021:AvoidOutParameters", MessageId = "1#",
            Justification = "Need it here")]
        [SuppressMessage("Microsoft.Design", "CA1021:AvoidOutParameters", MessageId = "2#",
            Justification = "Need it here")]
        void GetDiskGeometry(out ulong bytesPerSector, out ulong sectorsPerTrack, out ulong tracksPerCylinder);
        void ClearFlags(DiskFlags diskFlag);
    }
}
