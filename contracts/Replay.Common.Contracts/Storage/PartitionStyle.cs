namespace Replay.Common.Contracts.Storage
{
    /// <summary>
    /// Partition table style, numbered as VDS numbers it (VDS_PST_MBR 1, VDS_PST_GPT 2).
    /// </summary>
    public enum PartitionStyle
    {
        Mbr = 1,
        Gpt = 2,
        GuidPartitionTable = Gpt
    }
}
