namespace Replay.Common.Implementation.Storage.VdsWrapper.DiskArea
{
    /// <summary>
    /// A partition holding a volume. Two partition areas are the same partition when they start at
    /// the same offset with the same size, whichever enumeration of the disk they come from.
    /// </summary>
    public abstract class PartitionDiskArea : DiskArea, IBootableArea
    {
        protected PartitionDiskArea(IVdsDisk disk, IDiskMetadataVds diskMetadata, ulong offset, ulong size, string driveLetter, string label, bool bootable)
            : base(disk, diskMetadata, offset, size)
        {
            DriveLetter = driveLetter;
            Label = label;
            Bootable = bootable;
        }

        /// <summary>The drive letter ("C:") or mount point of the volume, empty when it has none.</summary>
        public string DriveLetter { get; private set; }

        public string Label { get; private set; }

        /// <summary>True for an active (MBR) or system partition.</summary>
        public bool Bootable { get; set; }

        public override bool Equals(object obj)
        {
            var other = obj as PartitionDiskArea;
            return other != null && other.Offset == Offset && other.Size == Size;
        }

        public override int GetHashCode()
        {
            return Offset.GetHashCode() ^ Size.GetHashCode();
        }
    }
}
