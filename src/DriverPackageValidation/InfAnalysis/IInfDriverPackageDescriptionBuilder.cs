namespace Replay.Common.Implementation.DriverPackageValidation.InfAnalysis
{
    using Replay.Common.Contracts.BootCdBuilder;

    /// <summary>
    /// Builds the description of a driver package from its INF sections.
    /// </summary>
    public interface IInfDriverPackageDescriptionBuilder
    {
        IInfDriverPackageDescription BuildDriverPackageDescription();
    }
}
