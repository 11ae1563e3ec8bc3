/*
 * Reads a volume's serial number from its boot sector at the offset that matches the given file
 * system type. Detect returns 32 bits for every type, DetectLong returns the full 8-byte field for
 * NTFS and ReFS and the same 32-bit values for FAT and exFAT, and GetSerialNumber cuts a 64-bit
 * value down to its low 32 bits. Each detect call opens the volume and reads the first 512 bytes
 * itself; types not listed give 0.
 */
namespace Replay.Common.Implementation.Virtualization.DiscUtilsExtensions
{
    using DiscUtils;
    using Replay.Common.Contracts.Storage;
    using System;

    public static class VolumeSerialNumberDetector
    {
        private const int BootSectorSize = 512;

        public static uint Detect(VolumeInfo volumeInfo, FileSystemType fileSystem)
        {
            using (var stream = volumeInfo.Open())
            {
                var buffer = new byte[BootSectorSize];
                // Bytes not filled by a short read stay zero, so the result then reads as 0.
                stream.Read(buffer, 0, BootSectorSize);

                switch (fileSystem)
                {
                    case FileSystemType.Fat16:
                        return ByteUtilities.ToUInt32LittleEndian(buffer, 39);
                    case FileSystemType.Fat32:
                        return ByteUtilities.ToUInt32LittleEndian(buffer, 67);
                    case FileSystemType.ExFat:
                        return ByteUtilities.ToUInt32LittleEndian(buffer, 100);
                    case FileSystemType.Ntfs:
                        // For NTFS and ReFS only the low 32 bits of the 8-byte field come back,
                        // the same value GetSerialNumber gives for the DetectLong result.
                        return ByteUtilities.ToUInt32LittleEndian(buffer, 0x48);
                    case FileSystemType.ReFs:
                        return ByteUtilities.ToUInt32LittleEndian(buffer, 0x38);
                    default:
                        return 0;
                }
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA1720:IdentifiersShouldNotContainTypeNames", MessageId = "long", Justification = "Temp")]
        public static ulong DetectLong(VolumeInfo volumeInfo, FileSystemType fileSystem)
        {
            using (var stream = volumeInfo.Open())
            {
                var buffer = new byte[BootSectorSize];
                stream.Read(buffer, 0, BootSectorSize);

                switch (fileSystem)
                {
                    // FAT and exFAT fields are 32 bits wide, so these widen to ulong with the high
                    // half zero.
                    case FileSystemType.Fat16:
                        return ByteUtilities.ToUInt32LittleEndian(buffer, 39);
                    case FileSystemType.Fat32:
                        return ByteUtilities.ToUInt32LittleEndian(buffer, 67);
                    case FileSystemType.ExFat:
                        return ByteUtilities.ToUInt32LittleEndian(buffer, 100);
                    case FileSystemType.Ntfs:
                        // Reads eight bytes from 0x48, the low word first, so the result matches
                        // the 32-bit Detect value in its lower half.
                        return ByteUtilities.ToUInt64LittleEndian(buffer, 0x48);
                    case FileSystemType.ReFs:
                        return ByteUtilities.ToUInt64LittleEndian(buffer, 0x38);
                    default:
                        return 0;
                }
            }
        }

        /// <summary>
        /// Converts a potential NTFS serial number (signed 64 bits) to an FAT serial number (unsigned 32 bits).
        /// </summary>
        /// <param name="input">The input value.</param>
        public static uint GetSerialNumber(long input)
        {
            // GetBytes uses machine byte order, so on a little-endian machine the low four bytes
            // come first: 0x1122334455667788 gives 0x55667788, and -1 gives 0xFFFFFFFF.
            var temp = BitConverter.GetBytes(input);
            return ByteUtilities.ToUInt32LittleEndian(temp, 0);
        }
    }
}
