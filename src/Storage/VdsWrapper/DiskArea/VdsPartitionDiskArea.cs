namespace Replay.Common.Implementation.Storage.VdsWrapper.DiskArea
{
    using Replay.Common.Contracts.Metadata.Storage;

    /// <summary>
    /// A data extent of a VDS disk and the VDS volume on it.
    /// </summary>
    public class VdsPartitionDiskArea : PartitionDiskArea, IDeletableDiskArea
    {
        public VdsPartitionDiskArea(
            IVdsDisk disk,
            IDiskMetadataVds diskMetadata,
            string driveLetter,
            string label,
            bool bootable,
            IVdsVolume volume,
            VolumeName volumeName,
            IVdsDiskExtent extent)
            : base(disk, diskMetadata, extent.Offset, extent.Size, driveLetter, label, bootable)
        {
            Volume = volume;
            VolumeName = volumeName;
            Extent = extent;
        }

        public IVdsVolume Volume { get; private set; }

        public VolumeName VolumeName { get; private set; }

        public IVdsDiskExtent Extent { get; private set; }

        /// <summary>Deletes the volume, dismounting it even while in use.</summary>
        public void Delete()
        {
            Volume.Delete(true);
        }
    }
}
