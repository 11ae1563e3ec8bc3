namespace Replay.Common.Implementation.Storage.StorageMsftWmi
{
    using System.Management;

    using Replay.Common.Contracts.Storage;

    /// <summary>
    /// The msft volume.
    /// </summary>
    public class MsftVolume : MsftObject, IMsftVolume
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MsftVolume"/> class.
        /// </summary>
        /// <param name="provider">The storage object provider.</param>
        /// <param name="managementObjectPath">The WMI management object path.</param>
        /// <param name="partition">The partition information.</param>
        /// <param name="sizeRemaining">The remaining size.</param>
        /// <param name="size">The total size.</param>
        /// <param name="driveType">Type of the drive.</param>
        /// <param name="id">The WMI object ID.</param>
        /// <param name="label">The file system label.</param>
        /// <param name="volumeGuidName">Name of the volume GUID.</param>
        internal MsftVolume(
            IMsftStorageObjectsProvider provider,
            string managementObjectPath,
            IMsftPartition partition,
            long sizeRemaining,
            long size,
            VolumeDriveType driveType,
            string id, 
            string label,
            string volumeGuidName)
            : base(provider, managementObjectPath)
        {
            this.Partition = partition;
            this.SizeRemaining = sizeRemaining;
            this.Size = size;
            this.VolumeDriveType = driveType;
            this.ObjectId = id;
            this.FileSystemLabel = label;
            this.VolumeGuidName = volumeGuidName;
        }

        /// <summary>
        /// Gets the partition.
        /// </summary>
        public IMsftPartition Partition { get; private set; }

        /// <summary>
        /// Gets the remaining size.
        /// </summary>
        public long SizeRemaining { get; private set; }

        /// <summary>
        /// Gets the total size.
        /// </summary>
        public long Size { get; private set; }

        /// <summary>
        /// Gets the type of the volume drive.
        /// </summary>
        public VolumeDriveType VolumeDriveType { get; private set; }

        /// <summary>
        /// Gets the WMI object ID.
        /// </summary>
        public string ObjectId { get; private set; }

        /// <summary>
        /// Gets the label.
        /// </summary>
        public string FileSystemLabel { get; private set; }

        /// <summary>
        /// Gets the name of the volume GUID.
        /// </summary>
        public string VolumeGuidName { get; private set; }

        /// <summary>
        /// The format.
        /// </summary>
        /// <param name="label">The label.</param>
        public void Format(string label)
        {
            // NTFS is the file system used when none is given.
            this.Format(label, "NTFS");
        }

        /// <summary>
        /// The format.
        /// </summary>
        /// <param name="label">
        /// The label.
        /// </param>
        /// <param name="fileSystem">
        /// The file system.
        /// </param>
        public void Format(string label, string fileSystem)
        {
            // The label is stored only after the provider call returns, so a format that throws
            // leaves the old label in place.
            MsftProvider.FormatVolume(this, label, fileSystem);
            // Only the label changes here; Size and SizeRemaining keep the values given at
            // construction and are not read again after formatting.
            this.FileSystemLabel = label;
        }

        /// <summary>
        /// Get the volume summary
        /// </summary>
        /// <returns>
        /// The <see cref="MsftVolumeSummary"/>.
        /// </returns>
        public MsftVolumeSummary GetVolumeSummary()
        {
            // This reads Partition.Disk, so it throws if either one is null.
            return new MsftVolumeSummary
            {
                DiskNumber = this.Partition.Disk.DiskNumber,
                FileSystemLabel = this.FileSystemLabel,
                PartitionNumber = this.Partition.PartitionNumber,
                Size = this.Size,
                SizeRemaining = this.SizeRemaining,
                VolumeDriveType = this.VolumeDriveType,
                VolumeId = this.ObjectId
            };
        }
    }
}
