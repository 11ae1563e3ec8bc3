using System.Collections.Generic;
using Replay.Common.Contracts.Win32Api;

namespace Replay.Common.Contracts.BootCdBuilder
{
    /// <summary>
    /// A driver package as its INF file describes it.
    /// </summary>
    public interface IInfDriverPackageDescription
    {
        string InfFile { get; }

        string Signature { get; }

        string DeviceName { get; }

        string DeviceDate { get; }

        string DeviceVersion { get; }

        string DeviceClass { get; }

        string DeviceManufacturer { get; }

        /// <summary>
        /// The platforms the package lists files for; AnyCpu alone when none is found.
        /// </summary>
        IEnumerable<PeFilePlatform> SupportedDriverPlatforms { get; }

        IEnumerable<IDriverFile> GetDriverFilesForPlatform(PeFilePlatform platform);
    }
}
