using System.Collections.Generic;
using Replay.Common.Contracts.Win32Api;

namespace Replay.Common.Contracts.BootCdBuilder
{
    /// <summary>
    /// Checks that a driver package is complete for the target platforms.
    /// </summary>
    public interface IDriverPackageValidator
    {
        /// <summary>
        /// Throws <see cref="Exceptions.DriverPackageValidationException"/> when the package is not valid.
        /// </summary>
        void Validate(IInfDriverPackageDescription infDriverPackageDescription, IEnumerable<PeFilePlatform> targetPlatforms);
    }
}
