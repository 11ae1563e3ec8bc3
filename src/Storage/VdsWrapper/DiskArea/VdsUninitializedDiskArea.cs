namespace Replay.Common.Implementation.Storage.VdsWrapper.DiskArea
{
    /// <summary>
    /// The whole of a disk that has no partition table yet.
    /// </summary>
    public class VdsUninitializedDiskArea : DiskArea
    {
        public VdsUninitializedDiskArea(IVdsDisk disk, IDiskMetadataVds diskMetadata, ulong size, Microsoft.Storage.Vds.Disk vdsApiDisk)
            : base(disk, diskMetadata, 0, size)
        {
            VdsApiDisk = vdsApiDisk;
        }

        public Microsoft.Storage.Vds.Disk VdsApiDisk { get; private set; }
    }
}
