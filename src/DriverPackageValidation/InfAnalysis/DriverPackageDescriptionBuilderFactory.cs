namespace Replay.Common.Implementation.DriverPackageValidation.InfAnalysis
{
    using System.Collections.Generic;

    using Replay.Common.Implementation.DriverPackageValidation.InfAnalysis.DeviceNameAnalysis;
    using Replay.Common.Implementation.DriverPackageValidation.InfAnalysis.RawInfComponents;

    /// <summary>
    /// The driver package description builder factory.
    /// </summary>
    public class DriverPackageDescriptionBuilderFactory : IDriverPackageDescriptionBuilderFactory
    {
        /// <summary>The device name analyzer factory.</summary>
        private readonly IDeviceNameAnalyzerFactory _deviceNameAnalyzerFactory;

        /// <summary>The file platforms analyzer.</summary>
        private readonly Replay.Common.Contracts.Win32Api.IPeFilePlatformsAnalyzer _filePlatformsAnalyzer;

        /// <summary>
        /// Initializes a new instance of the <see cref="DriverPackageDescriptionBuilderFactory"/> class.
        /// </summary>
        /// <param name="deviceNameAnalyzerFactory">The device name analyzer factory.</param>
        /// <param name="filePlatformsAnalyzer">The file platforms analyzer.</param>
        public DriverPackageDescriptionBuilderFactory(
            IDeviceNameAnalyzerFactory deviceNameAnalyzerFactory,
            Replay.Common.Contracts.Win32Api.IPeFilePlatformsAnalyzer filePlatformsAnalyzer)
        {
            // Both dependencies are kept and handed to each builder this factory creates.
            this._deviceNameAnalyzerFactory = deviceNameAnalyzerFactory;
            this._filePlatformsAnalyzer = filePlatformsAnalyzer;
        }

        /// <summary>
        /// Creates driver package description builder.
        /// </summary>
        /// <param name="rawInfSections">The raw inf sections.</param>
        /// <param name="infFile">The inf file.</param>
        /// <returns>Object that implements IDriverPackageDescriptionBuilder</returns>
        public IInfDriverPackageDescriptionBuilder Create(IEnumerable<IRawInfSection> rawInfSections, string infFile)
        {
            // A fresh device name analyzer is made for every INF from the same raw sections, so
            // each builder gets its own analyzer while the file platforms analyzer is shared.
            return new InfDriverPackageDescriptionBuilder(rawInfSections, infFile, this._deviceNameAnalyzerFactory.Create(rawInfSections), this._filePlatformsAnalyzer);
        }
    }
}
