namespace Replay.Common.Contracts.Lvm
{
    /// <summary>
    /// An LVM physical volume: where on which disk its data area starts, in 512-byte sectors
    /// (DeviceStart: the partition's start on the disk; PhysicalExtentStart: the first extent's
    /// start in the partition).
    /// </summary>
    public class PhysicalVolume
    {
        public uint Number { get; set; }

        public uint PhysicalDiskNumber { get; set; }

        public ulong DeviceStart { get; set; }

        public ulong PhysicalExtentStart { get; set; }
    }
}
