using Replay.Common.Contracts.Utilities.Converters;

namespace Replay.Common.Implementation.Metadata
{
    using System;

    using Replay.Common.Contracts.Metadata;
    using Replay.Common.Contracts.Metadata.System;

    /// <summary>
    /// Provides an OSVersionInfo instance with correct Platform and OsFamily properties.
    /// </summary>
    public sealed class OSVersionInfoWindows : OSVersionInfo
    {
        /// <summary>
        /// Default constructor
        /// </summary>
        public OSVersionInfoWindows()
        {
            var operatingSystem = Environment.OSVersion;
            OperatingSystem = operatingSystem;

            // Only Windows NT platforms are mapped to a family; any other platform yields
            // Undefined.
            if (operatingSystem.Platform != PlatformID.Win32NT)
            {
                this.OsFamily = OperatingSystemFamily.Undefined;
                return;
            }

            // The platform enum is narrowed to a byte for the converter; on this path it is always
            // Win32NT.
            this.OsFamily = OperatingSystemFamilyConverter.ToOperatingSystemFamilyType(operatingSystem.Version, (byte)operatingSystem.Platform);
        }

        /// <summary>
        /// Real information retrieved from the OS.
        /// </summary>
        public OperatingSystem OperatingSystem { get; set; }
    }
}
