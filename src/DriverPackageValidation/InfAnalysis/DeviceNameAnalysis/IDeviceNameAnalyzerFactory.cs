namespace Replay.Common.Implementation.DriverPackageValidation.InfAnalysis.DeviceNameAnalysis
{
    using System.Collections.Generic;

    using Replay.Common.Implementation.DriverPackageValidation.InfAnalysis.RawInfComponents;

    /// <summary>
    /// Creates the device name analyzer for the sections of one INF file.
    /// </summary>
    public interface IDeviceNameAnalyzerFactory
    {
        IDeviceNameAnalyzer Create(IEnumerable<IRawInfSection> rawInfSections);
    }
}
