namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// Where a virtual disk keeps a custom metadata entry: a side file beside the base disk, or
    /// inside the disk (the disk and its parent layers); Auto, where the disk keeps them.
    /// </summary>
    public enum VirtualDiskCustomMetadataLocation
    {
        File,
        VirtualDiskAndParent,
        Auto
    }
}
