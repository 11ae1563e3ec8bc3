namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// The layer of a virtual disk a read, write or delete goes to. The export copies the data
    /// into the base (Data, Base) and makes its changes after the copy in the snapshot over it
    /// (Metadata, Snapshot); Both (SnapshotAndBase) names the two together, Current the top layer
    /// whatever it is. The builder and the disks name the same layers two ways.
    /// </summary>
    public enum VirtualDiskTarget
    {
        Data,
        Base = Data,
        Metadata,
        Snapshot = Metadata,
        Both,
        SnapshotAndBase = Both,
        Current
    }
}
