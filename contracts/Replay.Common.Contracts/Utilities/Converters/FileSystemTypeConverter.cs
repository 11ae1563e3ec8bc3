using System;
using Replay.Common.Contracts.Storage;

namespace Replay.Common.Contracts.Utilities.Converters
{
    /// <summary>
    /// File system names as GetVolumeInformation gives them ("NTFS", "FAT32", "ReFS", "CSVFS").
    /// </summary>
    public static class FileSystemTypeConverter
    {
        /// <summary>The type of a name, matched without case; Unknown for any other name.</summary>
        public static FileSystemType ToFileSystemType(string fileSystemName)
        {
            FileSystemType type;
            return Enum.TryParse(fileSystemName, true, out type) ? type : FileSystemType.Unknown;
        }
    }
}
