using System.Runtime.InteropServices;

namespace Replay.Common.Contracts.Win32Api.NativeTypes
{
    /// <summary>
    /// One of the four 16-byte partition entries of a master boot record.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct MbrPartitionTableEntry
    {
        public byte BootIndicator;

        public CylinderHeadSector StartCylinderHeadSector;

        public byte PartitionType;

        public CylinderHeadSector EndCylinderHeadSector;

        public uint StartSectorOffset;

        public uint SectorLength;
    }
}
