/*
 * Reads little-endian unsigned integers from a byte array at a given offset for the boot-sector
 * readers in this namespace; the 64-bit read is built from two 32-bit reads.
 */
namespace Replay.Common.Implementation.Virtualization.DiscUtilsExtensions
{
    public static class ByteUtilities
    {
        public static uint ToUInt32LittleEndian(byte[] buffer, int offset)
        {
            // An offset of int.MaxValue yields 0 without reading; any other offset past the array
            // still throws from the indexer.
            if (offset == int.MaxValue)
            {
                return 0;
            }

            // Bytes 78 56 34 12 at the offset give 0x12345678.
            return (uint)(buffer[offset + 3] << 24 & 0xFF000000 | buffer[offset + 2] << 16 & 0xFF0000 | buffer[offset + 1] << 8 & 0xFF00 | buffer[offset] & 0xFF);
        }

        public static byte ToByteLittleEndian(byte[] buffer, int offset)
        {
            if (offset == int.MaxValue)
            {
                return 0;
            }

            return buffer[offset];
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Usage", "CA2233:OperationsShouldNotOverflow", MessageId = "offset+4", Justification = "Should be the original algorithm")]
        public static ulong ToUInt64LittleEndian(byte[] buffer, int offset)
        {
            // The high word comes from offset+4: bytes 01 00 00 00 02 00 00 00 give
            // 0x0000000200000001.
            return ((ulong)ToUInt32LittleEndian(buffer, offset + 4) << 32) | ToUInt32LittleEndian(buffer, offset);
        }
    }
}
