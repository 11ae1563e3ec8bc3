/*
 * Tests ApplianceMetadataService over the RaidFakes controller, a mocked MSFT disk provider and a
 * ConfigurationService pointed at an empty or broken folder. The first test reads the controller,
 * volume and MSFT disk summaries and checks that they come from a single provider load. It then
 * reshapes the fake hardware and forces a reload, so the slot-change callback fires and the new
 * enclosure appears. Finally it checks that disposal empties the shared MsftDiskMetadata entry.
 * The second test shows that an unparsable setting makes reads throw while Dispose still
 * completes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Caching;
using Moq;
using Replay.Common.Contracts.OperatingSystem;
using Replay.Common.Contracts.OperatingSystem.Provisioning;
using Replay.Common.Contracts.OperatingSystem.Provisioning.RaidObjects;
using Replay.Common.Contracts.Storage;
using Replay.Common.Implementation.Cache;
using Replay.Common.Implementation.OperatingSystem.Provisioning.Metadata;
using Replay.Common.Implementation.OperatingSystem.Provisioning.RaidObjects;
using Replay.ServiceHost.Implementation.Configuration;
using Xunit;
using static Replay.Common.Implementation.Tests.OperatingSystem.RaidFakes;

namespace Replay.Common.Implementation.Tests.OperatingSystem
{
    // Shares MemoryCache.Default's "MsftDiskMetadata" entry with the Storage metadata service.
    [Collection("MemoryCache.Default")]
    public class ApplianceMetadataServiceTests
    {
        [Fact]
        public void CachesTheSummariesAndReportsEverySlotWhoseStatusChanged()
        {
            var raid = new RaidFakes();
            // A RAID5 pool with 1 TB free, holding the disks in slots 0 and 1.
            StoragePool pool = raid.Pool("p1", RaidType.RAID5, TB);
            raid.Disk(0, pool);
            raid.Disk(1, pool);
            // The volume's disk number 2 is the same number the MSFT disk summary reports below.
            raid.Volume(pool, "Repository_1", 2, "0_1");
            var msft = new Mock<IMsftStorageObjectsProvider>();
            msft.Setup(m => m.GetAllDisks()).Returns(new[] { Mock.Of<IMsftDisk>(d => d.GetDiskSummary() == new MsftDiskSummary { DiskNumber = 2 }) });
            var factory = new Mock<IStorageObjectsProviderFactory>();
            factory.Setup(f => f.GetStorageObjectsProvider()).Returns(raid.Provider.Object);
            factory.Setup(f => f.GetMsftStorageObjectsProvider()).Returns(msft.Object);
            // No setting stored: the defaults apply (2 retries, 5 minutes between reloads).
            var configuration = new ConfigurationService(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
            var changes = new List<string>();

            using (var service = new ApplianceMetadataService(factory.Object, configuration, new PolicyFactory(), new MonitorFactory()))
            {
                // The callback is set before any reload so the slot comparison made by
                // ForceControllersAndStorageVolumesUpdate reaches it; each call records "name: old
                // > new".
                service.DriveSlotStateChangedCallback = (old, now) => changes.Add(now.Name + ": " + old.Status + " > " + now.Status);
                Assert.Equal("PERC", service.GetControllerSummary("c0").Name);
                // Assert.Same shows that the second call returns the cached list instead of
                // building a new one.
                Assert.Same(service.GetAllControllersSummary(), service.GetAllControllersSummary());
                Assert.Equal("Repository_1", Assert.Single(service.GetStorageVolumeSummary("c0")).Name);
                // An unknown controller id gives an empty volume list, while GetControllerSummary
                // for the same id throws.
                Assert.Empty(service.GetStorageVolumeSummary("c1"));
                Assert.Equal(2u, Assert.Single(service.GetMsftDisksSummary()).DiskNumber);
                Assert.Throws<ApplianceMetadataException>(() => service.GetControllerSummary("c1"));
                // Every read above was served from one GetControllers call.
                raid.Provider.Verify(p => p.GetControllers(), Times.Once());

                // An expansion enclosure shows up first, a disk goes into a new slot, and disk 1 fails.
                var expansion = new Enclosure(raid.Provider.Object, raid.Controller, "33", "MD", "ST2", 0, "1", 1, "MD1200", "c0_33");
                // The expansion enclosure is listed ahead of the internal one and has no disks of
                // its own.
                raid.Provider.Setup(p => p.GetEnclosures(raid.Controller)).Returns(new[] { expansion, raid.Enclosure });
                raid.Provider.Setup(p => p.GetDisks(expansion)).Returns(new IPhysicalDisk[0]);
                // Disk 1 is replaced by a BadLun copy in the same slot, and a new disk is added in
                // slot 5, which has no earlier state.
                raid.Disks.RemoveAt(1);
                raid.Disk(5);
                raid.Disk(1, pool, DiskDriveStatus.BadLun);
                service.ForceControllersAndStorageVolumesUpdate();

                // Disk 0 is unchanged and slot 5 is new, so only disk 1's status change is
                // reported.
                Assert.Equal(new[] { "Disk 1: Good > BadLun" }, changes);
                // The reload picked up the expansion enclosure, giving two.
                Assert.Equal(2, service.GetAllControllersSummary()[0].EnclosuresSummary.Count);
            }

            // Disposal removed the service's entry from MemoryCache.Default.
            Assert.Null(MemoryCache.Default.Get("MsftDiskMetadata"));
        }

        [Fact]
        public void AnUnreadableSettingFailsTheReadsButNotTheDisposal()
        {
            var directory = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            // A settings file that is not XML, under the service's configuration name.
            File.WriteAllText(Path.Combine(directory, ApplianceMetadataService.ApplianceMetadataConfigurationName + ".xml"), "not xml");
            var service = new ApplianceMetadataService(Mock.Of<IStorageObjectsProviderFactory>(), new ConfigurationService(directory), new PolicyFactory(), new MonitorFactory());

            // The first read fails with an AggregateException, yet Dispose below must still
            // complete.
            Assert.Throws<AggregateException>(() => service.GetAllControllersSummary());
            service.Dispose();
            Directory.Delete(directory, true);
        }
    }
}
