namespace Replay.Common.Implementation.Storage.VdsWrapper.DiskArea
{
    /// <summary>
    /// Space of a VDS disk that no partition can take (EFI system, MSR, LDM database, unusable
    /// extents).
    /// </summary>
    public class VdsUnusableDiskArea : DiskArea
    {
        public VdsUnusableDiskArea(IVdsDisk disk, IDiskMetadataVds diskMetadata, ulong size, IVdsDiskExtent extent)
            : base(disk, diskMetadata, extent.Offset, size)
        {
            Extent = extent;
        }

        public IVdsDiskExtent Extent { get; private set; }
    }
}
