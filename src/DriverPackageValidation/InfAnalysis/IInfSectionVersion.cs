namespace Replay.Common.Implementation.DriverPackageValidation.InfAnalysis
{
    /// <summary>
    /// The values of the [Version] section.
    /// </summary>
    public interface IInfSectionVersion
    {
        string Name { get; }

        string Signature { get; }

        string DeviceDate { get; }

        string DeviceVersion { get; }

        string ClassName { get; }

        string DeviceManufacturer { get; }
    }
}
