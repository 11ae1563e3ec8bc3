using System.Collections.Generic;

namespace Replay.Common.Contracts.Lvm
{
    /// <summary>
    /// A segment of a logical volume; StripeSize is in 512-byte sectors.
    /// </summary>
    public class LogicalVolumeSegment
    {
        public LogicalVolumeSegmentType Type { get; set; }

        public ulong StripeSize { get; set; }

        public List<LogicalVolumeSegmentStripe> Stripes { get; set; } = new List<LogicalVolumeSegmentStripe>();
    }
}
