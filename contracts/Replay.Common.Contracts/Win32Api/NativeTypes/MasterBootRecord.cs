/*
 * Lays out the first sector of an MBR disk for marshaling. Callers can read the four partition
 * entries as one array, or replace a single entry by its zero-based index.
 */
using System;
using System.Runtime.InteropServices;

namespace Replay.Common.Contracts.Win32Api.NativeTypes
{
    /// <summary>
    /// Sector 0 of an MBR disk (512 bytes): boot code, four partition entries and the 0xAA55
    /// signature.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct MasterBootRecord
    {
        public const ushort MbrSignature = 0xAA55;

        /// <summary>
        /// The sector adds up to 512 bytes: 446 bytes of boot code, then four 16-byte entries (64
        /// bytes) and a 2-byte signature.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 446)]
        public byte[] BootCode;

        public MbrPartitionTableEntry Partition1;

        public MbrPartitionTableEntry Partition2;

        public MbrPartitionTableEntry Partition3;

        public MbrPartitionTableEntry Partition4;

        /// <summary>
        /// Read as a little-endian ushort, so the on-disk bytes 0x55 then 0xAA compare equal to
        /// MbrSignature.
        /// </summary>
        public ushort Signature;

        public MbrPartitionTableEntry[] GetPartitionTables()
        {
            // Returns copies, because the entries are structs. Editing an array element leaves the
            // record unchanged, so write changes back through SetPartitionTable.
            return new[] { Partition1, Partition2, Partition3, Partition4 };
        }

        public void SetPartitionTable(int index, MbrPartitionTableEntry entry)
        {
            // Indexes 0 to 3 map to Partition1 to Partition4; any other index throws.
            switch (index)
            {
                case 0:
                    Partition1 = entry;
                    break;
                case 1:
                    Partition2 = entry;
                    break;
                case 2:
                    Partition3 = entry;
                    break;
                case 3:
                    Partition4 = entry;
                    break;
                default:
                    throw new ArgumentOutOfRangeException(nameof(index));
            }
        }
    }
}
