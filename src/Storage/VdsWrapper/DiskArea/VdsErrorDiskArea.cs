namespace Replay.Common.Implementation.Storage.VdsWrapper.DiskArea
{
    /// <summary>
    /// An extent of a VDS disk that could not be understood, with the reason.
    /// </summary>
    public class VdsErrorDiskArea : DiskArea
    {
        public VdsErrorDiskArea(IVdsDisk disk, IDiskMetadataVds diskMetadata, string message, IVdsDiskExtent extent)
            : base(disk, diskMetadata, extent.Offset, extent.Size)
        {
            Message = message;
            Extent = extent;
        }

        public string Message { get; private set; }

        public IVdsDiskExtent Extent { get; private set; }
    }
}
