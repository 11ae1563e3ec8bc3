/*
 * Reads the first 512 bytes of a volume and returns its sectors per cluster from the field the
 * given file system type keeps in its boot sector; each call opens and disposes its own stream.
 */
namespace Replay.Common.Implementation.Virtualization.DiscUtilsExtensions
{
    using DiscUtils;
    using Replay.Common.Contracts.Storage;
    using System;

    public static class VolumeSectorsPerClusterDetector
    {
        private const int BootSectorSize = 512;

        public static uint Detect(VolumeInfo volumeInfo, FileSystemType fileSystem)
        {
            using (var stream = volumeInfo.Open())
            {
                var buffer = new byte[BootSectorSize];
                stream.Read(buffer, 0, BootSectorSize);

                switch (fileSystem)
                {
                    case FileSystemType.Ntfs:
                    case FileSystemType.Fat32:
                    case FileSystemType.Fat16:

                        // NTFS and FAT keep sectors per cluster in the byte at offset 13.
                        var sectorsPerCluster = ByteUtilities.ToByteLittleEndian(buffer, 13);
                        // Values above 128 are taken as a negative exponent: byte 0xF4 is -12 as
                        // sbyte, so the result is 2^12 = 4096; 128 itself is returned as is.
                        if (sectorsPerCluster > 128)
                        {
                            return (uint)Math.Pow(2, (-1 * (sbyte)sectorsPerCluster));
                        }
                        else
                        {
                            return sectorsPerCluster;
                        }
                    case FileSystemType.ExFat:
                        // exFAT keeps the shift of sectors per cluster here, so the count is
                        // 2 to that power.
                        return 1u << ByteUtilities.ToByteLittleEndian(buffer, 0x6d);
                    case FileSystemType.ReFs:
                        // ReFS keeps a 32-bit count at 0x24.
                        return ByteUtilities.ToUInt32LittleEndian(buffer, 0x24);
                    default:
                        // Unknown and any other type give 0.
                        return 0;
                }
            }
        }
    }
}
