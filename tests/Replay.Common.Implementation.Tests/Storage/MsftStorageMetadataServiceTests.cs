/*
 * Exercises MsftStorageMetadataService and the MSFT_* storage objects against a mocked
 * IMsftStorageObjectsProvider. The objects are built through their non-public constructors and
 * wired to the mock, then summarised by the service. The service caches that summary under a
 * MemoryCache.Default entry and rebuilds it only on ForceMsftDisksUpdate. Further tests cover the
 * retry of a failed first load, the WMI namespace and WQL queries of the real provider factory,
 * and how disk, partition and volume objects update their own state after calling the provider.
 * The collection attribute keeps these tests from running in parallel with others using the
 * default cache.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Runtime.Caching;
using Moq;
using Replay.Common.Contracts.Storage;
using Replay.Common.Contracts.WmiApi;
using Replay.Common.Implementation.Cache;
using Replay.Common.Implementation.Storage.StorageMsftWmi;
using Replay.ServiceHost.Contracts.Configuration;
using Replay.ServiceHost.Implementation.Configuration;
using Xunit;

namespace Replay.Common.Implementation.Tests.Storage
{
    // MSFT_* objects (internal constructors) over a Moq provider: ManagementObject can't be faked.
    [Collection("MemoryCache.Default")]
    public class MsftStorageMetadataServiceTests
    {
        /// <summary>
        /// Argument types must line up with a non-public constructor, which is why the helpers
        /// write literals as 1UL, (ushort)1 or 0u; a mismatch makes CreateInstance throw
        /// MissingMethodException.
        /// </summary>
        static T New<T>(params object[] args)
            => (T)Activator.CreateInstance(typeof(T), BindingFlags.Instance | BindingFlags.NonPublic, null, args, null);

        /// <summary>
        /// Builds a 1 GiB (1UL &lt;&lt; 30) disk whose name, ids and serial number all carry the
        /// disk number, so two disks built here stay distinct.
        /// </summary>
        static MsftDisk Disk(Mock<IMsftStorageObjectsProvider> provider, uint number)
            => New<MsftDisk>(provider.Object, "disk" + number, number, 1UL << 30, DiskBusType.Sas, "id" + number, true, (ushort)1,
                true, "Disk", "Model", "uid" + number, "SN" + number, null, null, false, 0u, 0u, number);

        /// <summary>
        /// A null letter gives the "\0" drive letter and no access paths; a letter L gives the
        /// single access path L:\. The partition is 1 MiB long and starts at its number in MiB, so
        /// partition 2 starts at byte 2097152.
        /// </summary>
        static MsftPartition Partition(Mock<IMsftStorageObjectsProvider> provider, IMsftDisk disk, uint number, string letter, bool online = true)
            => New<MsftPartition>(provider.Object, "part" + number, disk, 1UL << 20, number, letter ?? "\0", "", "gpt",
                letter == null ? new string[0] : new[] { letter + @":\" }, letter != null, online, number * 1048576UL, false, false, "guid");

        static MsftStorageMetadataService Service(Mock<IMsftStorageObjectsProvider> provider)
        {
            var factory = new Mock<IMsftStorageObjectsProviderFactory>();
            factory.Setup(f => f.GetMsftStorageObjectsProvider()).Returns(provider.Object);
            // No setting stored: the defaults apply (2 retries, 5 minutes between reloads).
            var configuration = new ConfigurationService(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
            // The configuration directory is a new GUID under the temp path, and the real policy
            // and monitor factories drive retries and reloads, so the service runs on its own
            // default timing.
            return new MsftStorageMetadataService(configuration, new PolicyFactory(), new MonitorFactory(), factory.Object);
        }

        [Fact]
        public void SummarizesDisksOnceAndReloadsOnlyWhenForced()
        {
            var provider = new Mock<IMsftStorageObjectsProvider>();
            MsftDisk disk = Disk(provider, 1), second = Disk(provider, 2);
            MsftPartition data = Partition(provider, disk, 1, "E"), hidden = Partition(provider, disk, 2, null);
            var volume = New<MsftVolume>(provider.Object, "vol", data, 10L, 100L, VolumeDriveType.Fixed, "vol1", "Data", @"\\?\Volume{1}\");
            IMsftDisk[] disks = { disk };
            // The lambda reads the local disks array on every call, so reassigning it further down
            // changes what the provider returns without a new setup.
            provider.Setup(p => p.GetAllDisks()).Returns(() => disks);
            // Moq takes the most recent matching setup, so the catch-all empty results come first
            // and the specific setups for disk and data after them override them.
            provider.Setup(p => p.GetOnlinePartitionsOnDisk(It.IsAny<IMsftDisk>())).Returns(new IMsftPartition[0]);
            provider.Setup(p => p.GetOnlinePartitionsOnDisk(disk)).Returns(new[] { data, hidden });
            provider.Setup(p => p.GetVolumesOnPartition(It.IsAny<IMsftPartition>())).Returns(new IMsftVolume[0]);
            provider.Setup(p => p.GetVolumesOnPartition(data)).Returns(new[] { volume });

            using (var service = Service(provider))
            {
                MsftDiskSummaryCollection summary = service.GetMsftDisksSummary();
                MsftDiskSummary diskSummary = Assert.Single(summary);
                Assert.Equal(DiskBusType.Sas, diskSummary.BusType);
                Assert.Equal(new uint[] { 1, 2 }, diskSummary.PartitionSummaries.Select(p => p.PartitionNumber));
                Assert.Equal(new[] { @"E:\" }, diskSummary.PartitionSummaries[0].AccessPaths);
                // Partition 2 has no volumes, so its summary carries none; the disk's volume list
                // holds only the volume on partition 1.
                Assert.Null(diskSummary.PartitionSummaries[1].VolumeSummary);
                Assert.Equal("Data", Assert.Single(diskSummary.VolumeSummaries).FileSystemLabel);

                // A second read returns the cached instance without asking the provider again.
                Assert.Same(summary, service.GetMsftDisksSummary());
                provider.Verify(p => p.GetAllDisks(), Times.Once());

                disks = new IMsftDisk[] { disk, second };
                // Forcing an update queries the provider afresh and picks up the second disk.
                service.ForceMsftDisksUpdate();
                Assert.Equal(new uint[] { 1, 2 }, service.GetMsftDisksSummary().Select(d => d.DiskNumber));
                provider.Verify(p => p.GetAllDisks(), Times.Exactly(2));
            }

            // Disposing the service removes its entry from the default cache.
            Assert.Null(MemoryCache.Default.Get("MsftDiskMetadata"));
        }

        [Fact]
        public void AFailedFirstLoadIsRetriedOnRead()
        {
            var provider = new Mock<IMsftStorageObjectsProvider>();
            int calls = 0;
            // Only the first call throws; every later call returns no disks.
            provider.Setup(p => p.GetAllDisks()).Returns(() => calls++ == 0 ? throw new MsftException("busy") : new IMsftDisk[0]);

            using (var service = Service(provider))
            {
                Assert.Empty(service.GetMsftDisksSummary());
                // Two calls by the end of one read: the failed load and the retry that succeeded.
                Assert.Equal(2, calls);
            }
        }

        [Fact]
        public void FactoryProviderQueriesTheStorageNamespaceWithTheConfiguredRetries()
        {
            var queries = new List<string>();
            var wrapper = new Mock<IWmiWrapper>();
            wrapper.Setup(w => w.ExecuteQuery(It.IsAny<string>())).Returns((string q) => { queries.Add(q); return new ManagementObject[0]; });
            var wmi = new Mock<IWmiWrapperFactory>();
            wmi.Setup(f => f.Create(It.IsAny<string>(), It.IsAny<uint>(), It.IsAny<TimeSpan>())).Returns(wrapper.Object);
            var configuration = new Mock<IConfigurationService>();
            configuration.Setup(c => c.ReadSingleSettingOrDefault(MsftStorageObjectsProviderFactory.RegisteredProfileProviderConfigurationName,
                    It.IsAny<Func<MsftStorageObjectsProviderFactoryConfiguration>>()))
                .Returns(new MsftStorageObjectsProviderFactoryConfiguration { RetryCount = 5, RetryWaitTimeout = TimeSpan.FromSeconds(30) });

            IMsftStorageObjectsProvider provider = new MsftStorageObjectsProviderFactory(wmi.Object, configuration.Object).GetMsftStorageObjectsProvider();
            // A second factory over the same mocks hands back the same provider object.
            Assert.Same(provider, new MsftStorageObjectsProviderFactory(wmi.Object, configuration.Object).GetMsftStorageObjectsProvider());

            Assert.Empty(provider.GetAllDisks());
            Assert.Empty(provider.GetRemovableMediaMountPoints());
            // An empty result from the query for disk 7 becomes an MsftException naming the
            // number.
            Assert.Equal("Could not find a drive with characteristic: 7.", Assert.Throws<MsftException>(() => provider.GetDiskByNumber(7)).Message);
            Assert.Throws<MsftException>(() => provider.GetDiskByPhysicalPath(@"\\.\PHYSICALDRIVE1"));

            // The WMI wrapper is created once, for the storage namespace with the configured 5
            // retries and 30 seconds, despite the two factories.
            wmi.Verify(f => f.Create(@"\root\Microsoft\Windows\Storage", 5u, TimeSpan.FromSeconds(30)), Times.Once());
            // Queries are recorded in call order; the physical path has each backslash doubled
            // inside the WQL string literal.
            Assert.Equal(new[]
            {
                "SELECT * FROM MSFT_Disk",
                "SELECT * FROM Win32_Volume",
                "SELECT * FROM MSFT_Disk WHERE Number=7",
                @"SELECT * FROM Win32_DiskDrive WHERE DeviceId='\\\\.\\PHYSICALDRIVE1'",
            }, queries);
        }

        [Fact]
        public void ObjectsKeepTheirStateInStepWithTheProvider()
        {
            var provider = new Mock<IMsftStorageObjectsProvider>();
            MsftDisk disk = Disk(provider, 3);
            MsftPartition data = Partition(provider, disk, 2, "E"), offline = Partition(provider, disk, 1, null, online: false);
            provider.Setup(p => p.GetOnlinePartitionsOnDisk(disk)).Returns(new[] { data, offline });
            // GetFirstPartition skips the partition built with online: false even though its
            // number is lower, and throws MsftException once no other partition is left.
            Assert.Same(data, disk.GetFirstPartition());
            provider.Setup(p => p.GetOnlinePartitionsOnDisk(disk)).Returns(new[] { offline });
            Assert.Throws<MsftException>(() => disk.GetFirstPartition());

            // Afterwards the disk's own flags read back as online and writable.
            disk.BringOnline();
            disk.MakeWritable();
            Assert.False(disk.IsOffline || disk.IsReadOnly);

            data.AddAccessPath(@"C:\mnt\data\");
            // Adding the same path twice keeps a single copy, as AccessPaths shows below.
            data.AddAccessPath(@"C:\mnt\data\");
            // The partition already has the letter E, so this returns it without a provider call;
            // the Times.Once check below counts only the later assignment.
            Assert.Equal("E", data.AssignDriveLetter());
            // Removing the letter asks the provider to drop the E:\ access path and removes it
            // from AccessPaths, leaving only the mount folder.
            data.RemoveDriveLetter();
            Assert.False(data.HasDriveLetter);
            Assert.Equal(new[] { @"C:\mnt\data\" }, data.AccessPaths);
            provider.Verify(p => p.RemovePartitionAccessPath(data, @"E:\"));
            provider.Setup(p => p.AssignPartitionDriveLetter(data)).Returns("F");
            // With no letter left, the new letter comes from the provider.
            Assert.Equal("F", data.AssignDriveLetter());
            provider.Verify(p => p.AssignPartitionDriveLetter(data), Times.Once());

            var volume = New<MsftVolume>(provider.Object, "vol", data, 0L, 0L, VolumeDriveType.Fixed, "vol1", "", @"\\?\Volume{1}\");
            // Format passes the label and NTFS to the provider and then updates the volume's own
            // label.
            volume.Format("Backup");
            provider.Verify(p => p.FormatVolume(volume, "Backup", "NTFS"));
            Assert.Equal("Backup", volume.FileSystemLabel);
        }
    }
}
