using Replay.Common.Contracts.Metadata.System;

namespace Replay.Common.Contracts.CoreCallback
{
    /// <summary>
    /// Writes the Core callback service settings into the registry of a restored Windows volume.
    /// </summary>
    public interface ICoreCallbackConfigurationWriter
    {
        void WriteConfiguration(string basePath, object coreCallbackServiceConfiguration, OperatingSystemFamily operatingSystemFamily,
            ProcessorArchitecture processorArchitecture, string operatingSystemPath);
    }
}
