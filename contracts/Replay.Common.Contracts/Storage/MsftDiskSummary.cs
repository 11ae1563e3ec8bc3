/*
 * Plain snapshot of one disk, filled through setters with fields that mirror IMsftDisk. The
 * partition and volume lists are get-only, so callers add items to them rather than replacing
 * them.
 */
using System.Collections.ObjectModel;

namespace Replay.Common.Contracts.Storage
{
    /// <summary>
    /// A disk with its partitions and volumes, as read at one moment.
    /// </summary>
    public class MsftDiskSummary
    {
        public MsftDiskSummary()
        {
            // Both lists are created here, so a new summary starts with empty lists, never null,
            // and keeps the same two instances for its whole life.
            PartitionSummaries = new Collection<MsftPartitionSummary>();
            VolumeSummaries = new Collection<MsftVolumeSummary>();
        }

        /// <summary>
        /// Numbered as MSFT_Disk.BusType numbers it.
        /// </summary>
        public DiskBusType BusType { get; set; }
        public string DiskId { get; set; }
        public uint DiskNumber { get; set; }
        public ulong Size { get; set; }
        public string UniqueId { get; set; }
        public string SerialNumber { get; set; }
        public bool IsSystem { get; set; }
        public uint ScsiBus { get; set; }
        public uint ScsiTargetId { get; set; }
        /// <summary>
        /// Each partition summary can also carry its own VolumeSummary.
        /// </summary>
        public Collection<MsftPartitionSummary> PartitionSummaries { get; }
        public Collection<MsftVolumeSummary> VolumeSummaries { get; }
    }
}
