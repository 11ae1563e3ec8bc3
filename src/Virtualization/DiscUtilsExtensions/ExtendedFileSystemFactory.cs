/*
 * Adds boot-sector detection of exFAT, ReFS and XFS to DiscUtils' file-system detection. Detect
 * reads the volume's first 512 bytes, runs three independent checks on them, and returns one
 * VfsFileSystemInfo per match, named by the file system and with no open function, so more than
 * one name can come back.
 */
namespace Replay.Common.Implementation.Virtualization.DiscUtilsExtensions
{
    using System;
    using DiscUtils;
    using DiscUtils.Vfs;
    using DiscUtils.Streams;
    using System.Linq;

    public class ExtendedFileSystemFactory : VfsFileSystemFactory
    {
        private const int BootSectorSize = 512;
        private const uint XfsMagicNumber = 0x58465342;

        public override System.Collections.Generic.IEnumerable<FileSystemInfo> Detect(System.IO.Stream stream, VolumeInfo volumeInfo)
        {
            var bootSector = new byte[BootSectorSize];
            // Rewinds first, since the stream may already have been read; on a short stream the
            // unfilled part of the buffer stays zero.
            stream.Position = 0;
            StreamUtilities.ReadMaximum(stream, bootSector, 0, BootSectorSize);
            // Results keep the order exFAT, ReFS, XFS.
            var names = new[] { DetectExFat(bootSector, stream.Length) ? "exFAT" : null, DetectReFs(bootSector) ? "ReFS" : null, DetectXfs(bootSector) ? "XFS" : null };
            return names.Where(n => n != null).Select(n => (FileSystemInfo)new VfsFileSystemInfo(n, n, null));
        }

        private static bool DetectExFat(byte[] bootSector, long streamLength)
        {
            byte numOfFats = bootSector[110];

            // Byte 110 holds the number of FATs; only 1 or 2 pass.
            if (numOfFats == 0 || numOfFats > 2)
            {
                return false;
            }

            byte bytesPerSectorShift = bootSector[108];
            // Byte 108 is the sector size as a power of two; 9 to 12 means 512 to 4096 bytes.
            if (bytesPerSectorShift < 9 || bytesPerSectorShift > 12)
            {
                return false;
            }

            long clusterCount = BitConverter.ToInt64(bootSector, 72);
            long bytesPerSector = (long)Math.Pow(2, bytesPerSectorShift);

            // The count at offset 72 times the sector size must fit in the stream: shift 9 and
            // 1000 give 512000 bytes needed.
            return (clusterCount * bytesPerSector) <= streamLength;
        }

        private static bool DetectReFs(byte[] bootSector)
        {
            // Trailing NULs are removed but not spaces, and the comparison ignores case.
            var systemId = System.Text.Encoding.ASCII.GetString(bootSector, 3, 11).TrimEnd('\0');
            return String.Equals(systemId, "ReFS", StringComparison.OrdinalIgnoreCase);
        }

        private static bool DetectXfs(byte[] bootSector)
        {
            byte[] tmpByteArray = new byte[4];
            System.Array.Copy(bootSector, tmpByteArray, 4);
            // Reversing reads the first four bytes big-endian on a little-endian machine, so
            // stored bytes 58 46 53 42 equal the constant.
            System.Array.Reverse(tmpByteArray);
            uint i = System.BitConverter.ToUInt32(tmpByteArray, 0);

            return (i == XfsMagicNumber);
        }
    }
}
