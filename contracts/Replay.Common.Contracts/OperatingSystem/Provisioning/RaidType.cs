namespace Replay.Common.Contracts.OperatingSystem.Provisioning
{
    /// <summary>
    /// RAID level of a storage pool or volume. The RAID levels are named as the controller's WMI
    /// provider names its storage settings (ElementName), which the code parses into this enum and
    /// writes back into queries by name.
    /// </summary>
    public enum RaidType
    {
        Unknown = 0,
        Raw,
        RAID0,
        RAID1,
        RAID5,
        RAID6,
        RAID10,
        RAID50,
        RAID60
    }
}
