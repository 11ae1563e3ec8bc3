/*
 * Builds the combined analyzer used to name a device from the sections of a parsed INF file.
 */
namespace Replay.Common.Implementation.DriverPackageValidation.InfAnalysis.DeviceNameAnalysis
{
    using System.Collections.Generic;

    using Replay.Common.Implementation.DriverPackageValidation.InfAnalysis.DeviceNameAnalysis.DeviceNameAnalyzers;
    using Replay.Common.Implementation.DriverPackageValidation.InfAnalysis.RawInfComponents;

    public class AggregatedDeviceNameAnalyzerFactory : IDeviceNameAnalyzerFactory
    {
        public IDeviceNameAnalyzer Create(IEnumerable<IRawInfSection> rawInfSections)
        {
            AggregatedDeviceNameAnalyzer result = new AggregatedDeviceNameAnalyzer();
            // Order matters: the manufacturer models lookup is tried first, and the DisplayName
            // entry is only a fallback when it yields nothing.
            result.AddAnalyzer(new ManufacturerAnalyzer(rawInfSections));
            result.AddAnalyzer(new DisplayNameAnalyzer(rawInfSections));
            return result;
        }
    }
}
