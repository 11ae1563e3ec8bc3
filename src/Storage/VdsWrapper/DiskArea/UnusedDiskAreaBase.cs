namespace Replay.Common.Implementation.Storage.VdsWrapper.DiskArea
{
    /// <summary>
    /// Space of a disk that holds no partition. Adjacent unused areas of one kind merge, and an
    /// unused area can give way to a smaller area placed inside it.
    /// </summary>
    public abstract class UnusedDiskAreaBase : DiskArea
    {
        protected UnusedDiskAreaBase(IVdsDisk disk, IDiskMetadataVds diskMetadata, ulong offset, ulong size)
            : base(disk, diskMetadata, offset, size)
        {
        }

        /// <summary>True when second directly follows first and both are of the same kind.</summary>
        public static bool CanCoalesce(UnusedDiskAreaBase first, UnusedDiskAreaBase second)
        {
            return first.GetType() == second.GetType() && first.Offset + first.Size == second.Offset;
        }

        /// <summary>One area covering both.</summary>
        public static UnusedDiskAreaBase Coalesce(UnusedDiskAreaBase first, UnusedDiskAreaBase second)
        {
            return first.CreateUnusedArea(first.Disk, first.Offset, first.Size + second.Size);
        }

        /// <summary>
        /// The unused areas left before and after newArea when it takes its place inside this area
        /// (null where nothing is left).
        /// </summary>
        public void CreateResizedUnusedArea(IVdsDisk disk, DiskArea newArea, out UnusedDiskAreaBase beforeUnusedArea, out UnusedDiskAreaBase afterUnusedArea)
        {
            beforeUnusedArea = newArea.Offset > Offset
                ? CreateUnusedArea(disk, Offset, newArea.Offset - Offset)
                : null;

            ulong end = Offset + Size;
            ulong newEnd = newArea.Offset + newArea.Size;
            afterUnusedArea = end > newEnd
                ? CreateUnusedArea(disk, newEnd, end - newEnd)
                : null;
        }

        protected abstract UnusedDiskAreaBase CreateUnusedArea(IVdsDisk disk, ulong offset, ulong size);
    }
}
