using Replay.Common.Contracts.Win32Api.NativeTypes;

namespace Replay.Common.Contracts.WmiApi.Environment
{
    /// <summary>
    /// A Win32_Volume row: name, kind, file system and sizes in bytes.
    /// </summary>
    public class MinimalVolumeInfoWindows
    {
        public ulong Capacity { get; set; }

        public DriveType DriveType { get; set; }

        public ulong FreeSpace { get; set; }

        public string Name { get; set; }

        public FileSystemType FileSystem { get; set; }
    }
}
