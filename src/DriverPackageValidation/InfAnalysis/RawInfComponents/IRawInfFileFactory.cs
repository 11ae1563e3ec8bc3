namespace Replay.Common.Implementation.DriverPackageValidation.InfAnalysis.RawInfComponents
{
    /// <summary>
    /// Reads an INF file.
    /// </summary>
    public interface IRawInfFileFactory
    {
        IRawInfFile Create(string filePath);
    }
}
