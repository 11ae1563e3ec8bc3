namespace Replay.Common.Implementation.DriverPackageValidation.InfAnalysis
{
    using System.Collections.Generic;

    /// <summary>
    /// This class represents Source Disk Names INF section.
    /// </summary>
    public class InfSectionSourceDiskNames : IInfSectionSourceDiskNames
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="InfSectionSourceDiskNames"/> class.
        /// </summary>
        /// <param name="name">
        /// The name.
        /// </param>
        /// <param name="sourceDisks">
        /// The sourceDisks.
        /// </param>
        public InfSectionSourceDiskNames(
            string name,
            IEnumerable<ISourceDisk> sourceDisks)
        {
            // Keeps the passed disk sequence as is; the builder passes a new list for each
            // section.
            this.Name = name;
            this.SourceDisks = sourceDisks;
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
        /// Gets collection of source disks
        /// </summary>
        public IEnumerable<ISourceDisk> SourceDisks
        {
            get;
            private set;
        }
    }
}
