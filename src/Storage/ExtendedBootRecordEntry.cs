namespace Replay.Common.Implementation.Storage
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// A 16-byte partition table entry: status, CHS start, type, CHS end, then the start and the
    /// length in sectors.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ExtendedBootRecordEntry
    {
        public byte Status;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public byte[] FirstSectorChs;

        public byte PartitionType;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 3)]
        public byte[] LastSectorChs;

        public uint StartSectorOffset;

        public uint SectorLength;
    }
}
