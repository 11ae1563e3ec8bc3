// Stands in for DiscUtils.Vhd.DiskImageFileInfo (see DiskImageFile.cs): the disk's virtual size.
namespace DiscUtils.Vhd
{
    public sealed class DiskImageFileInfo
    {
        public DiskImageFileInfo(long currentSize)
        {
            CurrentSize = currentSize;
        }

        public long CurrentSize { get; }
    }
}
