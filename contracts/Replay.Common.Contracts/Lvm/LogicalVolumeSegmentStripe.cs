namespace Replay.Common.Contracts.Lvm
{
    /// <summary>
    /// One stripe of a segment: the physical volume and its first extent.
    /// </summary>
    public class LogicalVolumeSegmentStripe
    {
        public uint PhysicalVolumeNumber { get; set; }

        public ulong StartExtent { get; set; }
    }
}
