/*
 * Checks that CoreCallbackConfigurationWriter hands the configuration object to the P2V
 * postprocessor with a fixed agent registry key, the SOFTWARE hive path under the restored system
 * directory, the object name "CoreCallbackService", and the OS family and architecture unchanged.
 */
using System.Collections.Generic;
using System.IO;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Implementation.CoreCallback;
using Xunit;

namespace Replay.Common.Implementation.Tests.CoreCallback
{
    public class CoreCallbackConfigurationWriterTests
    {
        private sealed class FakePostprocessor : IP2VPostprocessor
        {
            public readonly List<object[]> Calls = new List<object[]>();

            public void WriteRestoredAgentRegistrySettings(string mountPoint, string registryKeyPath, string registryHivePath, string objectName,
                object instance, OperatingSystemFamily operatingSystemFamily, ProcessorArchitecture processorArchitecture)
            {
                // Records every argument in call order so that whole calls can be compared at
                // once.
                Calls.Add(new[] { mountPoint, registryKeyPath, registryHivePath, objectName, instance, operatingSystemFamily, processorArchitecture });
            }
        }

        [Fact]
        public void WritesTheSettingsIntoTheRestoredSoftwareHive()
        {
            var postprocessor = new FakePostprocessor();
            var writer = new CoreCallbackConfigurationWriter(postprocessor);
            var configuration = new object();

            writer.WriteConfiguration("/mnt/c", configuration, OperatingSystemFamily.Windows10, ProcessorArchitecture.x64, Path.Combine("C:", "WINNT"));
            writer.WriteConfiguration("/mnt/c", configuration, OperatingSystemFamily.Windows10, ProcessorArchitecture.x64, null);

            // The expected hive path has no drive part. It is only the WINNT folder joined with
            // the hive's relative path.
            Assert.Equal(new object[] { "/mnt/c", @"AppRecovery\Agent", Path.Combine("WINNT", @"System32\config\SOFTWARE"), "CoreCallbackService",
                configuration, OperatingSystemFamily.Windows10, ProcessorArchitecture.x64 }, postprocessor.Calls[0]);
            // With no directory given, the second call falls back to a "Windows" folder.
            Assert.Equal(Path.Combine("Windows", @"System32\config\SOFTWARE"), postprocessor.Calls[1][2]);
        }
    }
}
