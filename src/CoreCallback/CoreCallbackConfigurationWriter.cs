using Replay.Common.Contracts.CoreCallback;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Virtualization;
using System;
using System.IO;

namespace Replay.Common.Implementation.CoreCallback
{
   public class CoreCallbackConfigurationWriter : ICoreCallbackConfigurationWriter
   {
      private const string SoftwareRegistryHivePath = @"System32\config\SOFTWARE";
      private const string AgentRegistrySettingsKeyPath = @"AppRecovery\Agent";
      private const string CoreCallbackServiceConfigurationName = "CoreCallbackService";

      private readonly IP2VPostprocessor _postprocessor;

      public CoreCallbackConfigurationWriter(IP2VPostprocessor postprocessor)
      {
         _postprocessor = postprocessor;
      }

      public void WriteConfiguration(string basePath, object coreCallbackServiceConfiguration, OperatingSystemFamily operatingSystemFamily, 
         ProcessorArchitecture processorArchitecture, string operatingSystemPath)
      {
         // This takes the last path segment, for example C:\Windows gives Windows. A path with a
         // trailing separator has the separator trimmed first so it still gives its last folder name,
         // and the fallback here is the enum member's name, not a resolved path.
         string windowsFolderName = Path.GetFileName(operatingSystemPath?.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)) ?? Environment.SpecialFolder.Windows.ToString();

         // The hive path is relative to the restored volume, for example
         // Windows\System32\config\SOFTWARE, and is resolved against basePath.
         _postprocessor.WriteRestoredAgentRegistrySettings(basePath, AgentRegistrySettingsKeyPath, Path.Combine(windowsFolderName, SoftwareRegistryHivePath), 
            CoreCallbackServiceConfigurationName, coreCallbackServiceConfiguration, operatingSystemFamily, processorArchitecture);
      }
   }
}
