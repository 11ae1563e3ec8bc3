/*
 * Maps a DiscUtils volume to the product's FileSystemType. The static constructor registers the
 * extended exFAT/ReFS/XFS factory plus DiscUtils' FAT and NTFS assemblies once, before any method
 * here runs; detection then takes the first file system FileSystemManager reports for the volume
 * and converts its name.
 */
namespace Replay.Common.Implementation.Virtualization.DiscUtilsExtensions
{
    using DiscUtils;
    using Replay.Common.Contracts.Storage;
    using Replay.Common.Contracts.Utilities.Converters;
    using System.Linq;

    public static class FileSystemTypeDetector
    {
        static FileSystemTypeDetector()
        {
            InitializeFileSystemManager();
        }

        public static FileSystemType Detect(VolumeInfo volumeInfo)
        {
            // When no file system matches, FirstOrDefault gives null, which the overload below
            // turns into Unknown.
            var fileSystemInfo = FileSystemManager.DetectFileSystems(volumeInfo).FirstOrDefault();
            return Detect(fileSystemInfo);
        }

        public static FileSystemType Detect(FileSystemInfo fileSystemInfo)
        {            
            if (fileSystemInfo == null)
            {
                return FileSystemType.Unknown;
            }

            // The name reported by the factory, such as "exFAT", is what the converter receives.
            return FileSystemTypeConverter.ToFileSystemType(fileSystemInfo.Name);
        }

        public static FileSystemInfo GetFileSystemInfo(VolumeInfo volumeInfo)
        {
            // Returns null when nothing matches, so callers must check before use.
            return FileSystemManager.DetectFileSystems(volumeInfo).FirstOrDefault();
        }


        private static void InitializeFileSystemManager()
        {
            // Adds the extra exFAT, ReFS and XFS detection to DiscUtils' own list, FAT and NTFS.
            FileSystemManager.RegisterFileSystems(new ExtendedFileSystemFactory());
            FileSystemManager.RegisterFileSystems(typeof(DiscUtils.Fat.FatFileSystem).Assembly);
            FileSystemManager.RegisterFileSystems(typeof(DiscUtils.Ntfs.NtfsFileSystem).Assembly);
        }
    }
}
