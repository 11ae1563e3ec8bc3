namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// The part of a virtual disk a read or write goes to: the exported data (the snapshot layer,
    /// where there is one), the disk's metadata layer, or both. Base and Snapshot name a layer of a
    /// disk that has both; NotUsed is passed where a disk does not look at the target.
    /// </summary>
    public enum VirtualDiskTarget
    {
        Data,
        Metadata,
        Both,
        NotUsed,
        Base,
        Snapshot
    }
}
