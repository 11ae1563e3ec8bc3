namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// Where a virtual disk keeps a custom metadata entry: in a file beside the disk, or in the
    /// disk's own metadata.
    /// </summary>
    public enum VirtualDiskCustomMetadataLocation
    {
        File,
        RAM
    }
}
