/*
 * Builds an INF driver package description from raw INF sections. Each section is routed by the
 * part of its name before the first dot to a builder for SourceDisksNames, SourceDisksFiles or
 * Version, and the results are combined with the INF path and the device name from the analyzer. A
 * Version section is required, while the disk sections may be missing and then give empty lists.
 * For an undecorated SourceDisksFiles section, each .SYS or .DLL file beside the INF is opened to
 * read its platform, and the files are split into one section per platform found; decorated
 * sections take their platform from the section name.
 */
namespace Replay.Common.Implementation.DriverPackageValidation.InfAnalysis
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.IO;
    using System.Linq;

    using Replay.Common.Contracts.BootCdBuilder;
    using Replay.Common.Contracts.BootCdBuilder.Exceptions;
    using Replay.Common.Contracts.Win32Api;
    using Replay.Common.Implementation.DriverPackageValidation.InfAnalysis.DeviceNameAnalysis;
    using Replay.Common.Implementation.DriverPackageValidation.InfAnalysis.RawInfComponents;
    using Replay.Localization.Base.Contracts;

    /// <summary>
    /// This class is used for building IDriverPackageDescription
    /// </summary>
    public class InfDriverPackageDescriptionBuilder : IInfDriverPackageDescriptionBuilder
    {
        /// <summary>The binary file extensions.</summary>
        private static readonly string[] _binaryFileExtensions = new[] { ".SYS", ".DLL" };

        /// <summary>The version component name.</summary>
        private const string VersionComponentName = "Version";

        /// <summary>The source disks files component name.</summary>
        private const string SourceDisksFilesComponentName = "SourceDisksFiles";

        /// <summary>The _source disks Names Component Name.</summary>
        private const string SourceDisksNamesComponentName = "SourceDisksNames";

        /// <summary>The _device name analyzer.</summary>
        private readonly IDeviceNameAnalyzer _deviceNameAnalyzer;
        
        /// <summary>
        /// The _file platforms analyzer.
        /// </summary>
        private readonly Replay.Common.Contracts.Win32Api.IPeFilePlatformsAnalyzer _filePlatformsAnalyzer;

        /// <summary>
        /// The INF file.
        /// </summary>
        private readonly string _infFile;

        /// <summary>
        /// This list contains raw INF file sections.
        /// </summary>
        private readonly List<IRawInfSection> _rawInfSections = new List<IRawInfSection>();

        /// <summary>
        /// Initializes a new instance of the <see cref="InfDriverPackageDescriptionBuilder"/> class.
        /// </summary>
        /// <param name="rawInfSections">The raw INF file sections.</param>
        /// <param name="infFile">The inf file.</param>
        /// <param name="deviceNameAnalyzer">The device name analyzer.</param>
        /// <param name="filePlatformsAnalyzer">
        /// The file Platforms Analyzer.
        /// </param>
        public InfDriverPackageDescriptionBuilder(IEnumerable<IRawInfSection> rawInfSections, string infFile, IDeviceNameAnalyzer deviceNameAnalyzer, Replay.Common.Contracts.Win32Api.IPeFilePlatformsAnalyzer filePlatformsAnalyzer)
        {
            // AddRange copies the section references into this private list and enumerates the
            // argument once, so later changes to the caller's sequence are not seen by builds.
            this._rawInfSections.AddRange(rawInfSections);
            this._infFile = infFile;
            this._deviceNameAnalyzer = deviceNameAnalyzer;
            this._filePlatformsAnalyzer = filePlatformsAnalyzer;
        }

        /// <summary>
        /// Builds instance of IDriverPackageDescription.
        /// </summary>
        /// <returns>Instance of IDriverPackageDescription.</returns>
        public IInfDriverPackageDescription BuildDriverPackageDescription()
        {
            // Each call repeats the whole build, including opening binary files and asking the
            // analyzer for the device name again.
            return this.BuildDriverPackageDescriptionInternal();
        }

        /// <summary>
        /// Determines whether the specified file name is a binary file.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        /// <returns>True if a file is a binary file.</returns>
        private static bool IsBinaryFile(string fileName)
        {
            // Only the suffix counts, ignoring case: "Net.Sys" is binary, while "net.sys.bak" and
            // "net.inf" are not.
            return _binaryFileExtensions.Any(binaryFileExtension => fileName.EndsWith(binaryFileExtension, StringComparison.OrdinalIgnoreCase));
        }

        private IInfDriverPackageDescription BuildDriverPackageDescriptionInternal()
        {
            var sectionsSourceDiskNames = new List<IInfSectionSourceDiskNames>();
            var sectionsSourceDiskFiles = new List<IInfSectionSourceDiskFiles>();
            IInfSectionVersion sectionVersion = null;

            foreach (var section in this._rawInfSections)
            {
                var sectionNameWithPlatform = section.Name;
                // "SourceDisksFiles.amd64" splits to "SourceDisksFiles" and "amd64", so decorated
                // and plain sections both match on the first part.
                var sectionNameSplitted = sectionNameWithPlatform.Split('.');
                if (sectionNameSplitted.Any())
                {
                    // The three checks are independent and case-insensitive, and a name's first
                    // part can match at most one of them.
                    if (string.Compare(sectionNameSplitted[0], SourceDisksNamesComponentName, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        var sectionSourceDiskNames = BuildSourceDiskNamesSection(section);
                        sectionsSourceDiskNames.Add(sectionSourceDiskNames);
                    }

                    if (string.Compare(sectionNameSplitted[0], SourceDisksFilesComponentName, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        var sectionsSourceDiskFileses = BuildSourceDiskFilesSection(section);
                        sectionsSourceDiskFiles.AddRange(sectionsSourceDiskFileses);
                    }

                    if (string.Compare(sectionNameSplitted[0], VersionComponentName, StringComparison.OrdinalIgnoreCase) == 0)
                    {
                        // When several Version sections are present, the last one in input order
                        // replaces the earlier ones.
                        sectionVersion = BuildVersionSection(section);
                    }
                }
            }

            // This is the only required section; missing SourceDisks sections leave their lists
            // empty instead of failing.
            if (sectionVersion == null)
            {
                throw new InfParsingException(DriverPackageLocalization.RequiredPlatformVersionHasNotBeenFound);
            }

            return new InfDriverPackageDescription(
                sectionsSourceDiskNames,
                sectionsSourceDiskFiles,
                sectionVersion,
                this._infFile,
                this._deviceNameAnalyzer.DefineDeviceName());
        }

        /// <summary>
        /// Builds one SourceDisk per line, in line order, so a section with no lines yields an
        /// empty disk list.
        /// </summary>
        private static IInfSectionSourceDiskNames BuildSourceDiskNamesSection(IRawInfSection rawInfSection)
        {
            var sourceDisks = new List<ISourceDisk>();
            foreach (var line in rawInfSection.Lines)
            {
                var diskId = line.GetIntegerFieldValue(0);
                var description = line.GetStringFieldValue(1);
                // The path stays empty unless the line has at least four fields.
                var path = string.Empty;
                if (line.FieldCount >= 4)
                {
                    path = line.GetStringFieldValue(4);
                }

                var sourceDisk = new SourceDisk(diskId, description, path);
                sourceDisks.Add(sourceDisk);
            }

            return new InfSectionSourceDiskNames(rawInfSection.Name, sourceDisks);
        }

        private IEnumerable<IInfSectionSourceDiskFiles> BuildSourceDiskFilesSection(IRawInfSection rawInfSection)
        {
            // Only the exact name "SourceDisksFiles", in any case, is platform agnostic;
            // "SourceDisksFiles.x86" takes its platform from the name.
            var sectionIsPlatformAgnostic = string.Compare(
                rawInfSection.Name,
                SourceDisksFilesComponentName,
                StringComparison.OrdinalIgnoreCase)
                               == 0;
            var platformType = sectionIsPlatformAgnostic ? PeFilePlatform.Unknown : ExtractPlatformFromSectionName(rawInfSection);

            var sourceDiskFiles = new List<ISourceDiskFile>();
            foreach (var line in rawInfSection.Lines)
            {
                var fileName = line.Key.Trim();
                var diskId = line.GetIntegerFieldValue(1);
                // The subdirectory stays empty unless the line has at least two fields, and it is
                // trimmed like the file name.
                var subdirectory = string.Empty;
                if (line.FieldCount >= 2)
                {
                    subdirectory = line.GetStringFieldValue(2).Trim();
                }

                if (sectionIsPlatformAgnostic)
                {
                    try
                    {
                        // The file is resolved next to the INF, ignoring the subdirectory: an INF
                        // at C:\drv\a.inf with file b.sys gives C:\drv\b.sys. Non-binary files are
                        // never opened and get Unknown.
                        var isBinary = IsBinaryFile(fileName);
                        var filePlatform = isBinary ? this._filePlatformsAnalyzer.GetPlatformForFile(System.IO.Path.Combine(System.IO.Path.GetDirectoryName(this._infFile), fileName)) : PeFilePlatform.Unknown;
                        sourceDiskFiles.Add(new SourceDiskFile(fileName, diskId, subdirectory, isBinary, filePlatform));
                    }
                    catch (Win32ApiFailedException exc)
                    {
                        // A failure to read any one file aborts the whole build, with the original
                        // exception kept as the inner exception.
                        throw new DriverPackageValidationException(DriverPackageLocalization.FileInDriverPackCannotBeRead, exc);
                    }
                }
                else
                {
                    // IsBinary stays null here because no file is inspected, and every file
                    // inherits the platform taken from the section name.
                    sourceDiskFiles.Add(new SourceDiskFile(fileName, diskId, subdirectory, null, platformType));
                }
            }

            var result = new List<InfSectionSourceDiskFiles>();

            if (sectionIsPlatformAgnostic)
            {
                // Example: a.sys is X64, b.sys is X86 and c.cat is non-binary. This gives the
                // platforms X64, X86 and Unknown. X64 gets a.sys plus c.cat, X86 gets b.sys plus
                // c.cat, and Unknown has no binaries, so it gets no section.
                foreach (var platform in sourceDiskFiles.Select(file => file.Platform).Distinct())
                {
                    var concreteBinaryPlatformFiles = sourceDiskFiles.Where(one => (one.Platform == platform) && (one.IsBinary == true)).ToList();

                    if (concreteBinaryPlatformFiles.Any())
                    {
                        var consolidatedFileList = new List<ISourceDiskFile>(concreteBinaryPlatformFiles);
                        // Non-binary files are copied into every per-platform section. A section
                        // with no binary files produces no entry at all.
                        consolidatedFileList.AddRange(sourceDiskFiles.Where(one => one.IsBinary == false));
                        // Every split section keeps the raw section name, so several results can
                        // share a name while differing in platform.
                        result.Add(new InfSectionSourceDiskFiles(rawInfSection.Name, consolidatedFileList, concreteBinaryPlatformFiles.First().Platform));
                    }
                }
            }
            else
            {
                // A decorated section always yields exactly one entry, even when it has no lines.
                result.Add(new InfSectionSourceDiskFiles(rawInfSection.Name, sourceDiskFiles, platformType));
            }

            return result;
        }

        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "DriverVer", Justification = "The name is correct")]
        private static IInfSectionVersion BuildVersionSection(IRawInfSection rawInfSection)
        {
            // SingleOrDefault throws InvalidOperationException if the key appears more than once;
            // a missing key becomes an InfParsingException that names the key.
            var line = rawInfSection.Lines.SingleOrDefault(x => string.Compare(x.Key, "Signature", StringComparison.OrdinalIgnoreCase) == 0);
            if (line == null)
            {
                throw new InfParsingException(SafeFormatter.Format(DriverPackageLocalization.Culture, DriverPackageLocalization.RequiredSectionHasNotBeenFound, "Signature"));
            }

            var signature = line.GetStringFieldValue(1);
            line = rawInfSection.Lines.SingleOrDefault(x => string.Compare(x.Key, "DriverVer", StringComparison.OrdinalIgnoreCase) == 0);
            if (line == null)
            {
                throw new InfParsingException(SafeFormatter.Format(DriverPackageLocalization.Culture, DriverPackageLocalization.RequiredSectionHasNotBeenFound, "DriverVer"));
            }

            // The DriverVer line supplies two values: field 1 is stored as the date and field 2 as
            // the version.
            var driverDate = line.GetStringFieldValue(1);
            line = rawInfSection.Lines.SingleOrDefault(x => string.Compare(x.Key, "DriverVer", StringComparison.OrdinalIgnoreCase) == 0);
            if (line == null)
            {
                throw new InfParsingException(SafeFormatter.Format(DriverPackageLocalization.Culture, DriverPackageLocalization.RequiredSectionHasNotBeenFound, "DriverVer"));
            }

            var driverVersion = line.GetStringFieldValue(2);

            line = rawInfSection.Lines.SingleOrDefault(x => string.Compare(x.Key, "Class", StringComparison.OrdinalIgnoreCase) == 0);
            if (line == null)
            {
                throw new InfParsingException(SafeFormatter.Format(DriverPackageLocalization.Culture, DriverPackageLocalization.RequiredSectionHasNotBeenFound, "Class"));
            }

            // Class and Provider are both required, and for each the value is read from field 1.
            var className = line.GetStringFieldValue(1);

            line = rawInfSection.Lines.SingleOrDefault(x => string.Compare(x.Key, "Provider", StringComparison.OrdinalIgnoreCase) == 0);
            if (line == null)
            {
                throw new InfParsingException(SafeFormatter.Format(DriverPackageLocalization.Culture, DriverPackageLocalization.RequiredSectionHasNotBeenFound, "Provider"));
            }

            var provider = line.GetStringFieldValue(1);

            // The result keeps the raw section name together with the five values read above.
            return new InfSectionVersion(rawInfSection.Name, signature, driverDate, driverVersion, className, provider);
        }

        /// <summary>
        /// The order of checks decides names that contain several tokens; "SourceDisksFiles.amd64"
        /// and "SourceDisksFiles.x64" both give X64.
        /// </summary>
        private static PeFilePlatform ExtractPlatformFromSectionName(IRawInfSection section)
        {
            // Section name pattern: SourceDisksFiles.x86; x64 is usually decorated as amd64.
            if (IsPlatformTypePresentInSectionName(section.Name, PeFilePlatform.X64) || section.Name.ToUpperInvariant().Contains("AMD64"))
            {
                return PeFilePlatform.X64;
            }

            if (IsPlatformTypePresentInSectionName(section.Name, PeFilePlatform.X86))
            {
                return PeFilePlatform.X86;
            }

            if (IsPlatformTypePresentInSectionName(section.Name, PeFilePlatform.Ia64))
            {
                return PeFilePlatform.Ia64;
            }

            // A decoration with none of the tokens, such as "SourceDisksFiles.foo", falls back to
            // AnyCpu.
            return PeFilePlatform.AnyCpu;
        }

        private static bool IsPlatformTypePresentInSectionName(string sectionName, PeFilePlatform platform)
        {
            // Compares the uppercased enum member name as a substring anywhere in the uppercased
            // section name, so Ia64 matches "SourceDisksFiles.ia64" as "IA64".
            var platformName = platform.ToString().ToUpperInvariant();
            return sectionName.ToUpperInvariant().Contains(platformName);
        }
    }
}
