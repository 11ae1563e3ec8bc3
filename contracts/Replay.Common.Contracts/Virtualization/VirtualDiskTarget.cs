namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// The layer of a virtual disk a read, write or delete goes to. The export copies the data
    /// into the base (Data, Base) and makes its changes after the copy in the snapshot over it
    /// (Metadata, Snapshot); Both names the two together. Deleting the Current disk removes it
    /// with all its layers (as Base does); clearing a snapshot from over its base
    /// (SnapshotAndBase) removes the snapshot layers and keeps the base.
    /// </summary>
    public enum VirtualDiskTarget
    {
        Data,
        Base = Data,
        Current = Data,
        ProtectedDisk = Data,
        Metadata,
        Snapshot = Metadata,
        SnapshotAndBase = Metadata,
        Both,
        NotUsed
    }
}
