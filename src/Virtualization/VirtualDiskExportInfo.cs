/*
 * Holds a disk number, the number of bytes to export and the disk capacity. All three are set once
 * in the constructor and are read only through the interface.
 */
using Replay.Common.Contracts.Virtualization;

namespace Replay.Common.Implementation.Virtualization
{
    public class VirtualDiskExportInfo : IVirtualDiskExportInfo
    {
         /// <summary>
         /// The arguments come as bytes to export, then capacity, which is not the order of the
         /// properties below.
         /// </summary>
         public VirtualDiskExportInfo(uint diskNumber, ulong bytesToExport, ulong capacityInBytes)
         {
            DiskNumber = diskNumber;
            BytesToExport = bytesToExport;
            CapacityInBytes = capacityInBytes;
         }

        public uint DiskNumber { get; private set; }
         public ulong CapacityInBytes { get; private set; }
         public ulong BytesToExport { get; private set; }
    }

}
