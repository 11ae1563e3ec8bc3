namespace Replay.Common.Implementation.DriverPackageValidation.InfAnalysis
{
    using System.Collections.Generic;

    using Replay.Common.Contracts.Win32Api;

    /// <summary>
    /// This class represents Source Disk Files INF section.
    /// </summary>
    public class InfSectionSourceDiskFiles : IInfSectionSourceDiskFiles
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="InfSectionSourceDiskFiles"/> class.
        /// </summary>
        /// <param name="name">
        /// The name.
        /// </param>
        /// <param name="sourceDiskFiles">
        /// The sourceDiskFiles.
        /// </param>
        /// <param name="platform">
        /// The Platform.
        /// </param>
        public InfSectionSourceDiskFiles(
            string name,
            IEnumerable<ISourceDiskFile> sourceDiskFiles,
            PeFilePlatform platform)
        {
            // Keeps the passed sequence as is, without copying it.
            this.Name = name;
            this.SourceDiskFiles = sourceDiskFiles;
            this.Platform = platform;
        }

        /// <summary>
        /// Gets the section name
        /// </summary>
        public string Name
        {
            get; 
            private set;
        }

        /// <summary>
        /// Gets collection of files paths
        /// </summary>
        public IEnumerable<ISourceDiskFile> SourceDiskFiles
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the platform
        /// </summary>
        public PeFilePlatform Platform
        {
            get;
            private set;
        }
    }
}
