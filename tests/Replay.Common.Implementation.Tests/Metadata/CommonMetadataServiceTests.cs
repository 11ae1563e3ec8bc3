/*
 * Tests CommonMetadataService, built by Service() over optional Win32, WMI and storage mocks, a
 * fixed certificate thumbprint and a fixed core id. The first test fills AgentMetadata from those
 * sources and checks how values are combined: memory, mount point order, deduplication, quota,
 * used capacity and storage spaces. It accepts that gathering ends in NotImplementedException on
 * this platform. The second test maps SQL, Exchange and Oracle files to volumes and groups volumes
 * an application spans. The third covers picking a default IPv4 address, resolving the host's own
 * addresses and choosing the cloud type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Net.Sockets;
using Moq;
using Replay.Common.Contracts.ApplicationId;
using Replay.Common.Contracts.Cloud;
using Replay.Common.Contracts.CollectionAlgorithms;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Exchange;
using Replay.Common.Contracts.Metadata.Network;
using Replay.Common.Contracts.Metadata.Oracle;
using Replay.Common.Contracts.Metadata.Sql;
using Replay.Common.Contracts.Metadata.Sql.Base;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.Storage.Quota;
using Replay.Common.Contracts.Metadata.Storage.StorageSpaces;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Metadata.VolumeGroups;
using Replay.Common.Contracts.Storage;
using Replay.Common.Contracts.Win32Api;
using Replay.Common.Contracts.Win32Api.NativeTypes;
using Replay.Common.Contracts.WmiApi;
using Replay.Common.Contracts.WmiApi.Environment;
using Replay.Common.Implementation.Metadata;
using Replay.Common.Implementation.Storage;
using Replay.ServiceHost.Contracts.Certificates;
using Xunit;
using Volume = Replay.Common.Contracts.Metadata.Storage.Volume;

namespace Replay.Common.Implementation.Tests.Metadata
{
    public class CommonMetadataServiceTests
    {
        /// <summary>
        /// Random per run; the gathered metadata must carry it as AgentId and Id.
        /// </summary>
        private static readonly Guid CoreId = Guid.NewGuid();

        /// <summary>
        /// Both WMI factory overloads return the same wrapper; sources left null are for tests that
        /// use only the service's pure logic.
        /// </summary>
        private static CommonMetadataService Service(IWin32 win32 = null, IWmiWrapper wmi = null, IStorageService storage = null)
        {
            var factory = new Mock<IWmiWrapperFactory>();
            factory.Setup(f => f.Create()).Returns(wmi);
            factory.Setup(f => f.Create(null, null, null, It.IsAny<string>(), AuthenticationLevel.Default)).Returns(wmi);
            return new CommonMetadataService(win32, factory.Object, Mock.Of<ICertificateService>(c => c.GetServerCertificateThumbprint() == "AB12"),
                storage, Mock.Of<IApplicationIdService>(a => a.CoreId == CoreId));
        }

        /// <summary>
        /// Letter "D" gives volume name \\?\Volume{D}\ shown as "D:\"; capacity 100 GiB with 40 GiB
        /// free, so used capacity comes out as 60 GiB.
        /// </summary>
        private static T VolumeMetadata<T>(string letter, string primary, params string[] accessPaths) where T : class, IVolumeMetadata
        {
            var volume = new Mock<T>();
            volume.Setup(v => v.Name).Returns(new VolumeName($@"\\?\Volume{{{letter}}}\", letter + @":\"));
            volume.Setup(v => v.DisplayName).Returns(letter + @":\");
            volume.Setup(v => v.PrimaryMountPoint).Returns(primary);
            volume.Setup(v => v.AccessPaths).Returns(accessPaths);
            volume.Setup(v => v.Capacity).Returns(100UL << 30);
            volume.Setup(v => v.FreeSpace).Returns(40UL << 30);
            volume.Setup(v => v.AllocationUnitSize).Returns(4096);
            return volume.Object;
        }

        [Fact]
        public void GathersTheAgentMetadataThroughWin32WmiAndTheStorageService()
        {
            var win32 = new Mock<IWin32>();
            // The native version info is where the "SP1" read back as CSDVersion comes from.
            var native = new OSVersionInfoEx { dwMajorVersion = 10, dwBuildNumber = 19041, dwPlatformId = PlatformId.NT, szCSDVersion = "SP1", wProductType = ProductType.VER_NT_SERVER };
            win32.Setup(w => w.GetVersionEx()).Returns(new OSVersionInfo { OsFamily = OperatingSystemFamily.Windows10, NativeVersionInfo = native });
            // 8100 MiB is reported, and the result is expected as 8128 MiB, a rounded-up figure.
            win32.Setup(w => w.GetTotalPhysicalMemory()).Returns(8100UL << 20);
            win32.Setup(w => w.GetProcessors()).Returns(new List<Processor> { new Processor { NumberOfCores = 4, NumberOfThreads = 8 } });
            win32.Setup(w => w.GetBiosType()).Returns(BiosType.Uefi);
            win32.Setup(w => w.GetNetworkAdapters()).Returns(new[] { new NetworkAdapter { ConnectionName = "Ethernet" } });
            var wmi = new Mock<IWmiWrapper>();
            wmi.Setup(w => w.GetOSInfo()).Returns(new OSVersionInfoWmi(new OSInfo { Caption = "Windows Server" }));
            wmi.Setup(w => w.GetVirtualMachineType()).Returns(VirtualMachineType.HyperV);
            wmi.Setup(w => w.GetScsiStorageControllers()).Returns(new[] { new StorageController { Name = "SCSI0" } });
            // The IDE query fails, yet gathering goes on and yields only the SCSI controller.
            wmi.Setup(w => w.GetIdeStorageControllers()).Throws(new WmiException("no IDE"));
            // A registry value of 1 reads back as SecureBoot true.
            wmi.Setup(w => w.GetIntRegistryValue(It.IsAny<string>(), "UEFISecureBootEnabled")).Returns(1u);
            wmi.Setup(w => w.IsRoleInstalled(436)).Returns(true);
            // Only D's volume is deduplicated, so only D gets IsDeduplicationEnabled.
            wmi.Setup(w => w.GetDeduplicatedVolumes()).Returns(new[] { @"\\?\Volume{D}\" });
            // The quota for "D:\" attaches to D; C's quota stays null.
            wmi.Setup(w => w.GetVolumesQuota()).Returns(new[] { new QuotaSetting { VolumePath = @"D:\" } });
            wmi.Setup(w => w.GetPageFileNames()).Returns(new string[0]);
            // One primordial pool and one other; the other is what makes the summary set
            // IsStoragePoolEnabled.
            wmi.Setup(w => w.GetStoragePoolCollection()).Returns(new StoragePoolCollection(new[] { new StoragePool { IsPrimordial = true }, new StoragePool() }));
            // A storage-spaces virtual disk on disk number 1, the disk holding D.
            wmi.Setup(w => w.GetVirtualDiskCollection()).Returns(new VirtualDiskCollection(new[] { new VirtualDisk { DiskNumbers = { 1 } } }));
            wmi.Setup(w => w.GetStorageNodeCollection()).Returns(new StorageNodeCollection(new StorageNode[0]));

            // C has one access path; D lists its folder mount before its letter, and the result
            // puts the letter first.
            var c = VolumeMetadata<ISimpleVolumeMetadata>("C", @"C:\", @"C:\");
            // Only C's simple-volume mock reports a partition type; D's plain mock yields Unknown.
            Mock.Get(c).Setup(v => v.PartitionType).Returns(PartitionType.Ntfs);
            var d = VolumeMetadata<IVolumeMetadata>("D", @"D:\", @"C:\mnt\d\", @"D:\");
            // disk0's single area starts at 1 MiB, and that offset carries over to the disk's
            // areas.
            var area = Mock.Of<IDiskArea>(a => a.Offset == 1UL << 20);
            var disk0 = Mock.Of<IDiskMetadata>(x => x.Number == 0 && x.Name == @"\\.\PhysicalDrive0" && x.BytesPerSector == 512
                && x.GetVolumes() == new List<IVolumeMetadata> { c } && x.DiskAreas == new[] { area });
            var disk1 = Mock.Of<IDiskMetadata>(x => x.Number == 1 && x.GetVolumes() == new List<IVolumeMetadata> { d } && x.DiskAreas == new IDiskArea[0]);
            Mock.Get(c).Setup(v => v.Disks).Returns(new List<IDiskMetadata> { disk0 });
            Mock.Get(d).Setup(v => v.Disks).Returns(new List<IDiskMetadata> { disk1 });
            var storageMetadata = Mock.Of<IStorageMetadata>(s => s.Disks == new List<IDiskMetadata> { disk0, disk1 } && s.Volumes == new List<IVolumeMetadata> { c, d });
            // The storage metadata is returned only for these four flag values.
            var storage = Mock.Of<IStorageService>(s => s.GetMetadata(false, false, true, false) == storageMetadata);
            var service = Service(win32.Object, wmi.Object, storage);

            // Mono has no service control manager: the single-instance-storage check lists the
            // services, and gathering stops there, after all else but ReFS and storage pools.
            var metadata = new AgentMetadata();
            Assert.Throws<NotImplementedException>(() => service.GetCommonMetadata(metadata));

            Assert.Equal(new object[] { CoreId, Environment.MachineName, "AB12", "Windows Server", VirtualMachineType.HyperV, OperatingSystemFamily.Windows10, "SP1", true, BiosType.Uefi },
                new object[] { metadata.AgentId, metadata.HostName, metadata.ServerCertificateThumbprint, metadata.OSCaption, metadata.VirtualMachineType, metadata.OSVersion, metadata.CSDVersion, metadata.SecureBoot, metadata.BiosType });
            // Memory expected as 8128 MiB from the 8100 MiB reported above.
            Assert.Equal(new object[] { 8128UL << 20, "SCSI0", 8, "Ethernet", true }, new object[] { metadata.PhysicalMemory, metadata.StorageControllers.Single().Name,
                metadata.Processors.Single().NumberOfThreads, metadata.NetworkAdapters.Single().ConnectionName, metadata.OSSupportsDeduplication });
            // The fully qualified name begins with the machine name.
            Assert.StartsWith(Environment.MachineName, metadata.FullyQualifiedDomainName);

            var disk = metadata.Disks.First();
            Assert.Equal(new object[] { @"\\.\PhysicalDrive0", 512u, c.Name, 1UL << 20 }, new object[] { disk.Name, disk.BytesPerSector, disk.VolumeNames.Single(), disk.Areas.Single().Offset });
            Volume volumeC = metadata.Volumes[0], volumeD = metadata.Volumes[1];
            Assert.Equal(new[] { @"D:\", @"C:\mnt\d\" }, volumeD.MountPoints);
            Assert.Equal(new object[] { PartitionType.Ntfs, PartitionType.Unknown }, new object[] { volumeC.PartitionType, volumeD.PartitionType });
            // D's used capacity is 100 − 40 = 60 GiB, and its only disk number comes from disk1.
            Assert.Equal(new object[] { false, true, null, @"D:\", 60UL << 30, 1u }, new object[] { volumeC.IsDeduplicationEnabled, volumeD.IsDeduplicationEnabled,
                volumeC.Quota, volumeD.Quota.VolumePath, volumeD.UsedCapacity, volumeD.DiskNumbers.Single() });

            // The summary reaches the storage pools: D lies on a virtual disk of a pool that is not
            // primordial.
            var summary = new AgentMetadata();
            // The summary fails at the same point, but pools and storage-spaces flags are already
            // set: only D, on disk1, counts as storage spaces.
            Assert.Throws<NotImplementedException>(() => service.GetCommonSummaryMetadata(summary));
            Assert.True(summary.IsStoragePoolEnabled);
            Assert.Equal(new[] { false, true }, summary.Volumes.Select(v => v.IsStorageSpaces));
            Assert.Equal(new[] { false, true }, summary.Volumes.Select(v => v.IsDeduplicationEnabled));

            // Basic metadata finishes without throwing; its version is the service assembly's
            // version.
            var basic = new AgentMetadata();
            service.GetCommonBasicMetadata(basic);
            Assert.Equal(new object[] { CoreId, Environment.MachineName, typeof(CommonMetadataService).Assembly.GetName().Version }, new object[] { basic.Id, basic.HostName, basic.Version });
        }

        /// <summary>
        /// A volume whose only mount point is its letter root unless mount points are given; F gets
        /// only its folder under E.
        /// </summary>
        private static Volume Vol(string letter, params string[] mountPoints)
        {
            var volume = new Volume { Name = new VolumeName($@"\\?\Volume{{{letter}}}\", letter + @":\"), MountPoints = new MountPointsCollection() };
            volume.MountPoints.AddRange(mountPoints.Length == 0 ? new[] { letter + @":\" } : mountPoints);
            return volume;
        }

        private static Database Db(string name, string data, string log)
        {
            // One default file group with a primary data file, and one log file.
            var database = new Database { Name = name, LogFiles = { new LogFile { Path = log } } };
            database.FileGroups.Add(new FileGroup { IsDefault = true, DataFiles = { new DataFile { Path = data, IsPrimary = true } } });
            return database;
        }

        [Fact]
        public void GroupsVolumesThatApplicationFilesSpan()
        {
            // F is mounted inside E, so paths under E:\Mount\Logs lie on F.
            var metadata = new AgentMetadata { Volumes = new VolumesCollection() };
            // F is the only volume given an explicit mount point.
            metadata.Volumes.AddRange(new[] { Vol("C"), Vol("D"), Vol("E"), Vol("F", @"E:\Mount\Logs\"), Vol("G"), Vol("H") });
            metadata.SqlMetadata = new SqlMetadata { Instances = { new Instance { Name = "MSSQLSERVER", Databases = { Db("Sales", @"D:\Data\sales.mdf", @"E:\Mount\Logs\sales.ldf"), Db("Hr", @"G:\hr.mdf", @"G:\hr.ldf") } } } };
            // The mail store's database lies on H and its logs under F's mount folder.
            var mailStore = new MailStore { ObjectGuid = Guid.NewGuid(), ExchangeDatabasePath = @"H:\db\mb.edb", ExchangeDatabaseVolume = new VolumeName(@"\\?\VOLUME{H}\"), LogFilePath = @"E:\Mount\Logs\exch\" };
            metadata.ExchangeMetadata = new ExchangeMetadata { IsExchangeInstalled = true, ExchangeServer = new ExchangeServer { MailStores = { mailStore } } };
            var instance = new OracleInstance
            {
                Name = "ORCL", OracleHomePath = @"C:\app\oracle",
                Database = new OracleDatabase
                {
                    DataFiles = new OracleDataFileCollection { new OracleDataFile { Path = @"C:\oradata\system01.dbf" } },
                    LogFiles = new OracleLogFileCollection { new OracleLogFile { Path = @"C:\oradata\redo01.log" } },
                    ControlFiles = new OracleControlFileCollection { new OracleControlFile { Path = @"G:\ctl\control01.ctl" } }
                }
            };
            metadata.OracleMetadata = new OracleMetadata { Homes = { new OracleHome { Instances = new OracleInstanceCollection { instance } } } };
            var service = Service();

            // Keyed by display name such as "D:\".
            var components = service.GetVolumeComponentsFromAgentMetadata(metadata).ToDictionary(x => x.VolumeName.DisplayName);
            // Sales is listed on D, the volume of its primary data file.
            Assert.Equal("Sales", components[@"D:\"].SqlServerComponents.Instances.Single().Databases.Single().Name);
            // F gets no SQL instance even though Sales' log lies on it.
            Assert.Empty(components[@"F:\"].SqlServerComponents.Instances);
            Assert.Same(mailStore, components[@"H:\"].ExchangeComponents.MailStores.Single());
            Assert.Same(instance, components[@"C:\"].OracleComponents.Instances.Single());
            // G holds the Oracle control file but gets no Oracle instance; the instance is on C
            // with its home and data files.
            Assert.Empty(components[@"G:\"].OracleComponents.Instances);

            string Names(IEnumerable<VolumeGroup> groups) =>
                string.Join(" ", groups.Select(g => string.Concat(g.Volumes.Select(v => v.Name.DisplayName[0]).OrderBy(x => x))).OrderBy(x => x));

            // Sales spans D and F, the mail store H and F, Oracle C and G, Hr G alone; E holds nothing.
            Assert.Equal("CG DFH E", Names(service.GetAllVolumeGroups(metadata, components.Values)));
            var d = new[] { metadata.Volumes[1] };
            // With the flag false only D comes back; with the default both application-spanning
            // groups come back, and E is left out.
            Assert.Equal("D", Names(service.GetVolumeGroupsFromVolumes(metadata, d, components.Values, false)));
            Assert.Equal("CG DFH", Names(service.GetVolumeGroupsFromVolumes(metadata, d, components.Values)));
        }

        [Fact]
        public void GuessesTheDefaultIPv4AddressAndTheCloud()
        {
            NetworkAdapter Adapter(bool enabled, NetworkConnectionStatus status, params string[] addresses)
            {
                var adapter = new NetworkAdapter { IsEnabled = enabled, Status = status };
                adapter.IPAddresses.AddRange(addresses);
                return adapter;
            }

            var metadata = new AgentMetadata
            {
                IPAddresses = new IPAddressesCollection { new IPAddress { Address = "fd00::1", AddressFamily = "InterNetworkV6" }, new IPAddress { Address = "198.51.100.1", AddressFamily = "InterNetwork" } },
                NetworkAdapters = new NetworkAdapterCollection
                {
                    Adapter(false, NetworkConnectionStatus.connected, "203.0.113.1"),
                    Adapter(true, NetworkConnectionStatus.mediaDisconnected, "203.0.113.2"),
                    Adapter(true, NetworkConnectionStatus.connected, "fe80::1", "169.254.0.5", "127.0.0.1", "203.0.113.9")
                }
            };

            // No adapter address is in this host's DNS entry: the first usable address of an
            // enabled, connected adapter wins; without one, the first IPv4 address; else 0.0.0.0.
            Assert.Equal("203.0.113.9", CommonMetadataService.GetDefaultIPv4Address(metadata).Address);
            // Left with a disabled adapter and a media-disconnected one, the first IPv4 entry of
            // IPAddresses wins, passing over the IPv6 entry ahead of it.
            metadata.NetworkAdapters.RemoveAt(2);
            Assert.Equal("198.51.100.1", CommonMetadataService.GetDefaultIPv4Address(metadata).Address);
            // With no IPv4 entry left, the unspecified address is returned.
            metadata.IPAddresses.RemoveAt(1);
            Assert.Equal("0.0.0.0", CommonMetadataService.GetDefaultIPv4Address(metadata).Address);

            // An adapter address this host's name resolves to comes first.
            var own = System.Net.Dns.GetHostEntry(Environment.MachineName).AddressList
                .FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !System.Net.IPAddress.IsLoopback(a) && a.GetAddressBytes()[0] != 169);
            if (own != null)
            {
                metadata.IPAddresses.Add(new IPAddress { Address = own.ToString(), AddressFamily = "InterNetwork" });
                Assert.Equal(own.ToString(), CommonMetadataService.GetDefaultIPv4Address(metadata).Address);
            }

            // Resolving adds the machine's addresses once, keeping those already listed.
            CommonMetadataService.ResolveMetadataIPv4Addresses(metadata);
            // The count after one resolution; a second call must add nothing, since addresses
            // already listed are skipped.
            int resolved = metadata.IPAddresses.Count;
            CommonMetadataService.ResolveMetadataIPv4Addresses(metadata);
            Assert.Equal(resolved, metadata.IPAddresses.Count);
            // Resolved addresses are appended, so the IPv6 entry stays first.
            Assert.Equal("fd00::1", metadata.IPAddresses[0].Address);
            // Loopback addresses are never added.
            Assert.DoesNotContain(metadata.IPAddresses, a => a.Address == "127.0.0.1");

            // Azure is probed from Vista on (here it cannot be: no dhcpcsvc.dll); EC2 comes from
            // the flag.
            var service = Service();
            // Windows 10 with the EC2 flag gives AmazonEC2.
            var ec2 = new AgentMetadata { OSVersion = OperatingSystemFamily.Windows10, IsEc2Instance = true };
            // Windows XP is older than Vista, so no Azure probe runs and the type stays Unknown.
            var plain = new AgentMetadata { OSVersion = OperatingSystemFamily.WindowsXP };
            service.ResolveCloudType(ec2);
            service.ResolveCloudType(plain);
            Assert.Equal(new[] { CloudType.AmazonEC2, CloudType.Unknown }, new[] { ec2.CloudType, plain.CloudType });
        }
    }
}
