namespace Replay.Common.Implementation.DriverPackageValidation.InfAnalysis
{
    using Replay.Common.Contracts.Win32Api;

    /// <summary>
    /// Represents data that is defined in [SourceDiskFiles] section
    /// </summary>
    public class SourceDiskFile : ISourceDiskFile
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="SourceDiskFile"/> class.
        /// </summary>
        /// <param name="name">
        /// The name.
        /// </param>
        /// <param name="diskId">
        /// The disk ID.
        /// </param>
        /// <param name="subdirectory">
        /// The subdirectory.
        /// </param>
        /// <param name="isBinary">
        /// A value indicating whether Is Binary.
        /// </param>
        /// <param name="platform">
        /// The Platform.
        /// </param>
        public SourceDiskFile(string name, int diskId, string subdirectory, bool? isBinary, PeFilePlatform platform)
        {
            this.Name = name;
            this.DiskId = diskId;
            this.Subdirectory = subdirectory;
            // IsBinary is null for files from platform-named sections, where the file was not
            // classified; true or false only for the plain section.
            this.IsBinary = isBinary;
            // For files from the plain section this is the platform read from the binary itself,
            // or Unknown for non-binaries.
            this.Platform = platform;
        }

        /// <summary>
        /// Gets the file name
        /// </summary>
        public string Name
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the disk ID number
        /// </summary>
        public int DiskId
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the subdirectory
        /// </summary>
        public string Subdirectory
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets a value indicating whether is binary.
        /// </summary>
        /// <value>True if file is binary file.</value>
        public bool? IsBinary
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the platform.
        /// </summary>
        /// <value>Platform to which the file is applicable to.</value>
        public PeFilePlatform Platform
        {
            get;
            private set;
        }
    }
}
