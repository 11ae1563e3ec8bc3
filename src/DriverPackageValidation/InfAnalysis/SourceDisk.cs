namespace Replay.Common.Implementation.DriverPackageValidation.InfAnalysis
{
    /// <summary>
    /// Represents data that is defined in [SourceDiskNames] section
    /// </summary>
    public class SourceDisk : ISourceDisk
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SourceDisk"/> class.
        /// </summary>
        /// <param name="diskId">
        /// The disk Id.
        /// </param>
        /// <param name="description">
        /// The description.
        /// </param>
        /// <param name="path">
        /// The path.
        /// </param>
        public SourceDisk(int diskId, string description, string path)
        {
            // DiskId is the key that SourceDiskFile.DiskId is matched against when resolving a
            // file's disk path.
            this.DiskId = diskId;
            this.Description = description;
            // Path is empty when the INF line did not give one.
            this.Path = path;
        }

        /// <summary>
        /// Gets the disk id.
        /// </summary>
        /// <value>The disk id.</value>
        public int DiskId
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the description.
        /// </summary>
        public string Description
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the path.
        /// </summary>
        public string Path
        {
            get;
            private set;
        }
    }
}
