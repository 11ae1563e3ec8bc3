/*
 * Creates a RawInfFile, which opens and reads the INF file at the given path.
 */
namespace Replay.Common.Implementation.DriverPackageValidation.InfAnalysis.RawInfComponents
{
    using System.Diagnostics.CodeAnalysis;

    public class RawInfFileFactory : IRawInfFileFactory
    {
        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope", Justification = "This is factory class")]
        public IRawInfFile Create(string filePath)
        {
            // The returned object implements IDisposable, so the caller holds it.
            return new RawInfFile(filePath);
        }
    }
}
