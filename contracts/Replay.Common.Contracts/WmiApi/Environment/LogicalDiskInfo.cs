/*
 * Holds the file system name and the drive and media kind of one logical disk, as
 * GetLogicalDiskInfo returns it.
 */
using Replay.Common.Contracts.Win32Api.NativeTypes;

namespace Replay.Common.Contracts.WmiApi.Environment
{
    /// <summary>
    /// A Win32_LogicalDisk row.
    /// </summary>
    public class LogicalDiskInfo
    {
        public string FileSystem { get; set; }

        public DriveType DriveType { get; set; }

        public MediaType MediaType { get; set; }
    }
}
