namespace Replay.Common.Contracts.OperatingSystem.Provisioning
{
    /// <summary>
    /// What a RAID controller needs to build a RAID level: the fewest disks of one stripe and the
    /// number of disks whose capacity goes to redundancy.
    /// </summary>
    public class ControllerStorageSettings
    {
        public ushort ExtentStripeLengthMin { get; set; }

        public ushort RedundancyDiskCount { get; set; }

        public RaidType RaidType { get; set; }
    }
}
