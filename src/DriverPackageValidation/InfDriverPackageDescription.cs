namespace Replay.Common.Implementation.DriverPackageValidation
{
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;

    using Replay.Common.Contracts.BootCdBuilder;
    using Replay.Common.Contracts.BootCdBuilder.Exceptions;
    using Replay.Common.Contracts.Win32Api;
    using Replay.Common.Implementation.DriverPackageValidation.InfAnalysis;
    using Replay.Localization.Base.Contracts;

    /// <summary>
    /// This class is the object model that represent INF file.
    /// </summary>
    public class InfDriverPackageDescription : IInfDriverPackageDescription
    {
        /// <summary>
        /// This list contains sections that static pattern name. Sections of this type directly define files
        /// that belongs to driver pack.
        /// </summary>
        private readonly List<IInfSectionSourceDiskNames> _sectionsSourceDiskNames = new List<IInfSectionSourceDiskNames>();

        /// <summary>
        /// This list contains sections that is defined by platform name in section name
        /// </summary>
        private readonly List<IInfSectionSourceDiskFiles> _sectionsSourceDiskFiles = new List<IInfSectionSourceDiskFiles>();

        /// <summary>
        /// Initializes a new instance of the <see cref="InfDriverPackageDescription"/> class.
        /// </summary>
        /// <param name="sectionsSourceDiskNames">
        /// The sections Source Disk Names.
        /// </param>
        /// <param name="sectionsSourceDiskFiles">
        /// The sections Source Disk Files.
        /// </param>
        /// <param name="sectionVersion">
        /// The section version.
        /// </param>
        /// <param name="infFile">
        /// The inf file.
        /// </param>
        /// <param name="deviceName">
        /// The device Name.
        /// </param>
        public InfDriverPackageDescription(
            IEnumerable<IInfSectionSourceDiskNames> sectionsSourceDiskNames,
            IEnumerable<IInfSectionSourceDiskFiles> sectionsSourceDiskFiles,
            IInfSectionVersion sectionVersion,
            string infFile,
            string deviceName)
        {
            // The incoming sequences are copied into private lists here, so later changes to the
            // caller's collections are not seen by this description.
            this._sectionsSourceDiskNames.AddRange(sectionsSourceDiskNames);
            this._sectionsSourceDiskFiles.AddRange(sectionsSourceDiskFiles);
            this.InfFile = infFile;
            // All version fields are read once from the section, so sectionVersion must not be
            // null; the builder throws before constructing when no Version section exists.
            this.Signature = sectionVersion.Signature;
            this.DeviceDate = sectionVersion.DeviceDate;
            this.DeviceVersion = sectionVersion.DeviceVersion;
            this.DeviceClass = sectionVersion.ClassName;
            this.DeviceManufacturer = sectionVersion.DeviceManufacturer;
            this.DeviceName = deviceName;
        }

        /// <summary>
        /// Gets the inf file.
        /// </summary>
        /// <value>The inf file.</value>
        public string InfFile
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the signature.
        /// </summary>
        /// <value>The signature.</value>
        public string Signature
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the device name.
        /// </summary>
        public string DeviceName
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the device date.
        /// </summary>
        public string DeviceDate
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the device version.
        /// </summary>
        /// <value>The device version.</value>
        public string DeviceVersion
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the device class.
        /// </summary>
        /// <value>The device class.</value>
        public string DeviceClass
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the device manufacturer.
        /// </summary>
        /// <value>The device manufacturer.</value>
        public string DeviceManufacturer
        {
            get;
            private set;
        }

        /// <summary>
        /// Gets the sections source disk names.
        /// </summary>
        /// <value>The sections source disk names.</value>
        public IEnumerable<IInfSectionSourceDiskNames> SectionsSourceDiskNames
        {
            // Returns the backing list itself typed as an enumerable; callers could cast it back
            // and modify it.
            get
            {
                return this._sectionsSourceDiskNames;
            }
        }

        /// <summary>
        /// Gets the sections source disk files.
        /// </summary>
        /// <value>The sections source disk files.</value>
        public IEnumerable<IInfSectionSourceDiskFiles> SectionsSourceDiskFiles
        {
            get
            {
                return this._sectionsSourceDiskFiles;
            }
        }

        /// <summary>
        /// Gets the platforms (x64, IA64, x86) for which driver files are defined. If none of them
        /// could be found, returns AnyCpu.
        /// </summary>
        /// <value>Supported driver platforms.</value>
        public IEnumerable<PeFilePlatform> SupportedDriverPlatforms
        {
            get
            {
                // Each platform is probed separately and a BrokenInfStructureException only drops
                // that platform, so one malformed platform section does not hide the others.
                var platforms = new List<PeFilePlatform>();
                try
                {
                    // The check order fixes the result order: x64, then IA64, then x86.
                    if (GetDriverFilesForPlatformInternal(PeFilePlatform.X64).Any())
                    {
                        platforms.Add(PeFilePlatform.X64);
                    }
                }
                catch (BrokenInfStructureException)
                {
                }

                try
                {
                    if (GetDriverFilesForPlatformInternal(PeFilePlatform.Ia64).Any())
                    {
                        platforms.Add(PeFilePlatform.Ia64);
                    }
                }
                catch (BrokenInfStructureException)
                {
                }

                try
                {
                    if (GetDriverFilesForPlatformInternal(PeFilePlatform.X86).Any())
                    {
                        platforms.Add(PeFilePlatform.X86);
                    }
                }
                catch (BrokenInfStructureException)
                {
                }

                // An empty result is never returned; with no platform found the single entry
                // AnyCpu stands in, so callers always get at least one platform.
                return platforms.Any() ? platforms : new List<PeFilePlatform>{PeFilePlatform.AnyCpu};
            }
        }

        /// <summary>
        /// Returns driver file collection for specified platform
        /// </summary>
        /// <param name="platform">Platform to get driver file collection for.</param>
        /// <returns>List of IDriverFile</returns>
        public IEnumerable<IDriverFile> GetDriverFilesForPlatform(PeFilePlatform platform)
        {
            // Unlike SupportedDriverPlatforms, this public path lets BrokenInfStructureException
            // reach the caller.
            return this.GetDriverFilesForPlatformInternal(platform);
        }

        /// <summary>
        /// Returns driver file collection for specified platform
        /// </summary>
        /// <param name="platform">Platform to get driver file collection for.</param>
        /// <returns>List of IDriverFile</returns>
        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "SourceDisksFiles", Justification = "This is correct name")]
        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "SourceDisksNames", Justification = "This is correct name")]
        private IEnumerable<IDriverFile> GetDriverFilesForPlatformInternal(PeFilePlatform platform)
        {
            // Driver file locations are resolved relative to the folder holding the INF file.
            var infDirectory = System.IO.Path.GetDirectoryName(this.InfFile);
            var result = new List<IDriverFile>();

            // Only the first section matching the platform is used; a second section for the same
            // platform is ignored.
            var infSectionSourceDiskFiles =
                this._sectionsSourceDiskFiles.FirstOrDefault(x => x.Platform == platform);
            if (infSectionSourceDiskFiles == null)
            {
                // A missing section for the platform is treated as a broken INF rather than an
                // empty file list.
                throw new BrokenInfStructureException(
                    SafeFormatter.Format(DriverPackageLocalization.Culture, DriverPackageLocalization.SourceDisksFilesSectionWasNotFoundForThePlatform, platform));
            }

            // Disks from every SourceDisksNames section are pooled, so a file may refer to a disk
            // declared in any of them; those of the section decorated like this SourceDisksFiles
            // section (.x86 with .x86) come first. This query is deferred and re-evaluated for each
            // file below.
            var decoration = infSectionSourceDiskFiles.Name.Substring(infSectionSourceDiskFiles.Name.IndexOf('.') + 1);
            var sourceDisks = this._sectionsSourceDiskNames.OrderBy(diskNames => !decoration.Equals(diskNames.Name.Substring(diskNames.Name.IndexOf('.') + 1), System.StringComparison.OrdinalIgnoreCase)).SelectMany(diskNames => diskNames.SourceDisks);

            foreach (var sourceDiskFile in infSectionSourceDiskFiles.SourceDiskFiles)
            {
                // When ids repeat across sections, the first disk in that order wins.
                var sourceDisk = sourceDisks.FirstOrDefault(x => x.DiskId == sourceDiskFile.DiskId);
                if (sourceDisk == null)
                {
                    // Any file that refers to an undeclared disk id fails the whole platform, not
                    // just that file.
                    throw new BrokenInfStructureException(
                        SafeFormatter.Format(DriverPackageLocalization.Culture, DriverPackageLocalization.SourceDiskWithIdForPlatformWasNotFound, sourceDiskFile.DiskId, platform));
                }

                var file = new DriverFile(infDirectory, sourceDisk.Path, sourceDiskFile.Subdirectory, sourceDiskFile.Name, platform);

                result.Add(file);
            }

            return result;
        }
    }
}
