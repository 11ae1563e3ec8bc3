namespace Replay.Common.Implementation.DriverPackageValidation.InfAnalysis
{
    using System.Collections.Generic;

    using Replay.Common.Implementation.DriverPackageValidation.InfAnalysis.RawInfComponents;

    /// <summary>
    /// Creates a description builder for the sections of one INF file.
    /// </summary>
    public interface IDriverPackageDescriptionBuilderFactory
    {
        IInfDriverPackageDescriptionBuilder Create(IEnumerable<IRawInfSection> rawInfSections, string infFile);
    }
}
