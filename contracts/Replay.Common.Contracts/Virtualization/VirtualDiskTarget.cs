namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// The part of a virtual disk a read or write goes to: the exported data (the snapshot layer,
    /// where there is one), the disk's metadata layer, or both.
    /// </summary>
    public enum VirtualDiskTarget
    {
        Data,
        Metadata,
        Both
    }
}
