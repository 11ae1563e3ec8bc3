using Replay.Common.Contracts.Metadata.System;

namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// Prepares a restored (physical-to-virtual) machine's volume for its first boot.
    /// </summary>
    public interface IP2VPostprocessor
    {
        /// <summary>
        /// Writes <paramref name="instance"/> as <paramref name="objectName"/> under
        /// <paramref name="registryKeyPath"/> of the hive file at <paramref name="registryHivePath"/>,
        /// relative to <paramref name="mountPoint"/>.
        /// </summary>
        void WriteRestoredAgentRegistrySettings(string mountPoint, string registryKeyPath, string registryHivePath, string objectName,
            object instance, OperatingSystemFamily operatingSystemFamily, ProcessorArchitecture processorArchitecture);
    }
}
