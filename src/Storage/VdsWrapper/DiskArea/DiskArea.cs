namespace Replay.Common.Implementation.Storage.VdsWrapper.DiskArea
{
    using System.Globalization;
    using Replay.Common.Contracts.Storage;

    /// <summary>
    /// A region of one VDS disk, in bytes. The disk metadata that built it lists its areas in disk
    /// order, each ending where the next begins.
    /// </summary>
    public abstract class DiskArea : IDiskArea
    {
        protected DiskArea(IVdsDisk disk, IDiskMetadataVds diskMetadata, ulong offset, ulong size)
        {
            Disk = disk;
            DiskMetadata = diskMetadata;
            Offset = offset;
            Size = size;
        }

        public IVdsDisk Disk { get; private set; }

        public IDiskMetadataVds DiskMetadata { get; private set; }

        public ulong Offset { get; private set; }

        public ulong Size { get; private set; }

        public double WidthFactor { get; set; }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0} at 0x{1:x}, 0x{2:x} bytes", GetType().Name, Offset, Size);
        }
    }
}
