namespace Replay.Common.Implementation.Storage
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// One 512-byte extended boot record of an MBR extended partition chain: boot code, the entry
    /// of its logical partition (start relative to this record), the entry of the next record
    /// (start relative to the extended partition) and the 0xAA55 signature.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct ExtendedBootRecord
    {
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 446)]
        public byte[] BootCode;

        public ExtendedBootRecordEntry DataPartitionEntry;

        public ExtendedBootRecordEntry NextExtendedPartitionEntry;

        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public byte[] UnusedEntries;

        public ushort Signature;
    }
}
