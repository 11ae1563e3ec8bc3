using System;
using System.Collections.Generic;
using System.Threading;
using Replay.Common.Contracts.Metadata.Storage;

namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// A target virtual machine: its disks (named by the builder, e.g. "disk0"), their geometry and
    /// snapshots. Sector offsets and capacities are in sectors.
    /// </summary>
    public interface IVirtualMachine : IDisposable
    {
        string Name { get; }

        IVirtualMachineLocation Location { get; }

        IEnumerable<string> DiskNames { get; }

        ushort SectorsPerHead { get; }

        ushort HeadsPerCylinder { get; }

        /// <summary>Whether HotDisksReplace can hand out new disks after a write failure.</summary>
        bool SupportsHotDiskReplace { get; }

        IVirtualMachineDisksHandle OpenDisks();

        void AddNewDisk(string name, ulong capacityInSectors, ulong bytesPerSector, Func<object, int, bool> progressCallback,
            object progressCallbackData = null, StorageBusType busType = StorageBusType.Scsi);

        void DeleteDisk(string name, CancellationToken cancellationToken = default(CancellationToken));

        bool VerifyDiskIntegrity(string diskName);

        /// <summary>Throws when the machine cannot take the disks described.</summary>
        void VerifyVirtualDisksExportInfo(IEnumerable<IVirtualDiskExportInfo> disksToExport);

        void ReorderDisks(DiskOrderingInfo orderingInfo);

        /// <summary>The cylinder, head and sector of a sector offset of the named disk.</summary>
        Tuple<ushort, ushort, ushort> TranslateSectorOffsetToChsTuple(ulong sectorOffset, string diskName);

        /// <summary>Reopens the disks after a failure; the new disks by disk number.</summary>
        IDictionary<uint, IVirtualDisk> HotDisksReplace();

        void TakeSnapshot();

        void ClearSnapshot(CancellationToken cancellationToken = default(CancellationToken));

        void Remove();
    }
}
