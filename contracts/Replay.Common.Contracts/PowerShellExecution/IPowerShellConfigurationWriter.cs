using Replay.Common.Contracts.Metadata.System;

namespace Replay.Common.Contracts.PowerShellExecution
{
    /// <summary>
    /// Writes the PowerShell service settings into the registry of a restored Windows volume.
    /// </summary>
    public interface IPowerShellConfigurationWriter
    {
        void WriteConfiguration(string basePath, object powerShellConfiguration, OperatingSystemFamily operatingSystemFamily,
            ProcessorArchitecture processorArchitecture, string operatingSystemPath);
    }
}
