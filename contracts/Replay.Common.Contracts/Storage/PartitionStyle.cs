namespace Replay.Common.Contracts.Storage
{
    /// <summary>
    /// Partition table style, numbered as VDS numbers it (VDS_PST_UNKNOWN 0, VDS_PST_MBR 1,
    /// VDS_PST_GPT 2); a disk without a table is Raw. Lvm and Raid mark disks whose space a Linux
    /// volume manager or a RAID set owns; Partitioned, a disk known to hold partitions in a table
    /// of no style told apart.
    /// </summary>
    public enum PartitionStyle
    {
        Raw = 0,
        Mbr = 1,
        Gpt = 2,
        Lvm = 3,
        Raid = 4,
        Partitioned = 5,
        MasterBootRecord = Mbr,
        GuidPartitionTable = Gpt
    }
}
