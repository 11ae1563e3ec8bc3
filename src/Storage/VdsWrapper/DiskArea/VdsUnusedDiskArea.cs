namespace Replay.Common.Implementation.Storage.VdsWrapper.DiskArea
{
    /// <summary>
    /// A free extent of a VDS disk, where a partition can be created.
    /// </summary>
    public class VdsUnusedDiskArea : UnusedDiskAreaBase
    {
        public VdsUnusedDiskArea(IVdsDisk disk, IDiskMetadataVds diskMetadata, ulong size, IVdsDiskExtent extent)
            : this(disk, diskMetadata, extent.Offset, size)
        {
        }

        public VdsUnusedDiskArea(IVdsDisk disk, IDiskMetadataVds diskMetadata, ulong offset, ulong size)
            : base(disk, diskMetadata, offset, size)
        {
        }

        protected override UnusedDiskAreaBase CreateUnusedArea(IVdsDisk disk, ulong offset, ulong size)
        {
            return new VdsUnusedDiskArea(disk, DiskMetadata, offset, size);
        }
    }
}
