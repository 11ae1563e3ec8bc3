/*
 * Writes a PowerShell execution configuration into the agent settings of a restored system's
 * SOFTWARE registry hive by handing it to the IP2VPostprocessor. The hive path is built from the
 * last folder name of operatingSystemPath, so "C:\Windows\" gives
 * "Windows\System32\config\SOFTWARE". The settings go under the AppRecovery\Agent key with the
 * configuration name "PowerShell".
 */
using System.IO;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.PowerShellExecution;
using Replay.Common.Contracts.Virtualization;

namespace Replay.Common.Implementation.PowerShellExecution
{
    public class PowerShellConfigurationWriter : IPowerShellConfigurationWriter
    {
        private const string SoftwareRegistryHivePath = @"System32\config\SOFTWARE";
        private const string AgentRegistrySettingsKeyPath = @"AppRecovery\Agent";
        private const string PowerShellExecutionServiceConfigurationName = "PowerShell";

        private readonly IP2VPostprocessor _postprocessor;

        public PowerShellConfigurationWriter(IP2VPostprocessor postprocessor)
        {
            _postprocessor = postprocessor;
        }

        public void WriteConfiguration(
            string basePath,
            object powerShellConfiguration,
            OperatingSystemFamily operatingSystemFamily,
            ProcessorArchitecture processorArchitecture,
            string operatingSystemPath)
        {
            // Path.GetFileName returns null only for a null path; a path ending in a separator has
            // the separator trimmed first. The fallback is the enum name "Windows".
            var operatingSystemFolderName = Path.GetFileName(operatingSystemPath?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)) ??
                System.Environment.SpecialFolder.Windows.ToString();

            // The hive path passed on is relative, and basePath, the operating system family and
            // the processor architecture are passed through unchanged.
            _postprocessor.WriteRestoredAgentRegistrySettings(
                basePath,
                AgentRegistrySettingsKeyPath,
                Path.Combine(operatingSystemFolderName, SoftwareRegistryHivePath),
                PowerShellExecutionServiceConfigurationName,
                powerShellConfiguration,
                operatingSystemFamily,
                processorArchitecture);
        }
    }
}
