using System.Collections.ObjectModel;

namespace Replay.Common.Contracts.Storage
{
    /// <summary>
    /// A partition and its volume (null when it has none), as read at one moment.
    /// </summary>
    public class MsftPartitionSummary
    {
        public MsftPartitionSummary()
        {
            AccessPaths = new Collection<string>();
        }

        public uint DiskNumber { get; set; }
        public string DriveLetter { get; set; }
        public string GptType { get; set; }
        public bool HasDriveLetter { get; set; }
        public bool IsOnline { get; set; }
        public string MbrType { get; set; }
        public ulong Offset { get; set; }
        public uint PartitionNumber { get; set; }
        public ulong Size { get; set; }
        public MsftVolumeSummary VolumeSummary { get; set; }
        public Collection<string> AccessPaths { get; }
    }
}
