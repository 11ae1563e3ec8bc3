/*
 * Plain settable snapshot of one volume. DiskNumber and PartitionNumber locate it, and Size and
 * SizeRemaining are signed longs, as on IMsftVolume.
 */
namespace Replay.Common.Contracts.Storage
{
    /// <summary>
    /// A volume, as read at one moment.
    /// </summary>
    public class MsftVolumeSummary
    {
        public uint DiskNumber { get; set; }
        public string FileSystemLabel { get; set; }
        public uint PartitionNumber { get; set; }
        public long Size { get; set; }
        public long SizeRemaining { get; set; }
        public VolumeDriveType VolumeDriveType { get; set; }
        public string VolumeId { get; set; }
    }
}
