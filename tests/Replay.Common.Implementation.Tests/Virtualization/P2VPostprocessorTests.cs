/*
 * Checks P2VPostprocessor, which prepares a restored volume and system. It marks the offline
 * volume clean with a new epoch through the driver library. It also writes agent settings into a
 * registry hive, using a writer created for the hive format of the restored Windows version.
 */
using System;
using System.IO;
using Moq;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.OfflineRegistry;
using Replay.Common.Contracts.Storage;
using Replay.Common.Contracts.TevoLib;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Win32Api;
using Replay.Common.Implementation.Virtualization;
using Xunit;

namespace Replay.Common.Implementation.Tests.Virtualization
{
    // The driver library and the offline registry are Windows-only: faked here.
    public class P2VPostprocessorTests
    {
        [Fact]
        public void MarksTheOfflineVolumeCleanInANewEpoch()
        {
            var tevo = new Mock<ITevoLibWrapper>();
            // The volume starts with only Enabled set, so the expected flags show what the update
            // adds.
            tevo.Setup(t => t.GetFlagsInOfflineVolume("E:")).Returns((uint)P2VVolumeFlags.Enabled);
            var postprocessor = new P2VPostprocessor(Mock.Of<IWin32>(), tevo.Object, Mock.Of<IOfflineRegistryWriterFactory>());

            // The epoch passed in grows by 100, so 500 becomes 600, and 42 is passed through as
            // the second epoch value.
            postprocessor.UpdateMetadataFile("E:", Guid.NewGuid(), FileSystemType.Ntfs, 42, 500);
            // Within 100 of the largest epoch the new one stays at the largest instead of wrapping.
            postprocessor.UpdateMetadataFile("E:", Guid.NewGuid(), FileSystemType.Ntfs, 42, uint.MaxValue - 50);

            tevo.Verify(t => t.SetFlagsInOfflineVolume("E:", (uint)(P2VVolumeFlags.Enabled | P2VVolumeFlags.Clean | P2VVolumeFlags.DeactivatedAsSecondary)), Times.Exactly(2));
            // The failover file is marked clean on every update.
            tevo.Verify(t => t.SetFailoverFileClean("E:"), Times.Exactly(2));
            tevo.Verify(t => t.SetEpochInOfflineVolume("E:", 600, 42));
            tevo.Verify(t => t.SetEpochInOfflineVolume("E:", uint.MaxValue, 42));
        }

        [Fact]
        public void WritesAgentSettingsInTheHiveFormatOfTheRestoredSystem()
        {
            var factory = new Mock<IOfflineRegistryWriterFactory>();
            var writer = new Mock<IOfflineRegistryWriter>();
            factory.Setup(f => f.Create(It.IsAny<uint>(), It.IsAny<uint>())).Returns(writer.Object);
            IP2VPostprocessor postprocessor = new P2VPostprocessor(Mock.Of<IWin32>(), Mock.Of<ITevoLibWrapper>(), factory.Object);
            var settings = new object();

            // Each family and architecture maps to a hive format version: XP x86 to 5.1, XP x64
            // and Server 2003 to 5.2, Server 2008 to 6.0, and Windows 7 and later to 6.1.
            foreach (var (family, architecture, major, minor) in new[]
            {
                (OperatingSystemFamily.WindowsXP, ProcessorArchitecture.x86, 5u, 1u), (OperatingSystemFamily.WindowsXP, ProcessorArchitecture.x64, 5u, 2u),
                (OperatingSystemFamily.WindowsServer2003, ProcessorArchitecture.x86, 5u, 2u), (OperatingSystemFamily.WindowsServer2008, ProcessorArchitecture.x64, 6u, 0u),
                (OperatingSystemFamily.Windows7, ProcessorArchitecture.x64, 6u, 1u), (OperatingSystemFamily.WindowsServer2019, ProcessorArchitecture.x64, 6u, 1u)
            })
            {
                postprocessor.WriteRestoredAgentRegistrySettings("R:", @"Agent\Settings", @"Windows\System32\config\SOFTWARE", "Core", settings, family, architecture);
                // AtLeastOnce is used because 5.2 and 6.1 recur and Verify counts every call made
                // so far.
                factory.Verify(f => f.Create(major, minor), Times.AtLeastOnce());
            }

            // The hive path is the volume root combined with the relative hive path, and all six
            // writes use it.
            writer.Verify(w => w.WriteObject(Path.Combine("R:", @"Windows\System32\config\SOFTWARE"), @"Agent\Settings", "Core", settings), Times.Exactly(6));
            Assert.Equal("This operating system is not supported.", Assert.Throws<NotSupportedException>(() => postprocessor.WriteRestoredAgentRegistrySettings(
                "R:", "k", "h", "o", settings, OperatingSystemFamily.Windows2000, ProcessorArchitecture.x86)).Message);
        }
    }
}
