/*
 * Tests RaidVirtualDiskService against RaidFakes and mocked MSFT storage and metadata services,
 * all wired by the Service helper. One test checks space planning, RAID-level choice and
 * disk-health checks, including the cases that end in RaidException. Another creates a virtual
 * disk and watches the mount manager's NoAutoMount registry value go to 1 during creation and back
 * to 0 afterwards, on success and on failure. The third writes and reads the provisioning
 * configuration file in temporary folders through the service's private steps, and reads the older
 * SRM file; registry keys and folders touched are restored or deleted in finally blocks.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Microsoft.Win32;
using Moq;
using Replay.Common.Contracts.OperatingSystem.Provisioning;
using Replay.Common.Contracts.OperatingSystem.Provisioning.Metadata;
using Replay.Common.Contracts.OperatingSystem.Provisioning.ProvisioningConfiguration;
using Replay.Common.Contracts.OperatingSystem.Provisioning.RaidObjects;
using Replay.Common.Contracts.Storage;
using Replay.Common.Implementation.OperatingSystem.Provisioning;
using Replay.Common.Implementation.OperatingSystem.Provisioning.RaidObjects;
using Xunit;
using static Replay.Common.Implementation.Tests.OperatingSystem.RaidFakes;

namespace Replay.Common.Implementation.Tests.OperatingSystem
{
    public class RaidVirtualDiskServiceTests
    {
        /// <summary>
        /// Key under HKLM whose NoAutoMount value the service switches while it creates a disk.
        /// </summary>
        private const string MountManager = @"SYSTEM\CurrentControlSet\services\mountmgr";

        /// <summary>
        /// Both factory calls are fixed up front, so the service always sees this RaidFakes
        /// provider and this MSFT mock; metadata defaults to an empty mock when none is given.
        /// </summary>
        private static RaidVirtualDiskService Service(RaidFakes raid, Mock<IMsftStorageObjectsProvider> msft, Mock<IApplianceMetadataService> metadata = null)
        {
            var factory = new Mock<IStorageObjectsProviderFactory>();
            factory.Setup(f => f.GetStorageObjectsProvider()).Returns(raid.Provider.Object);
            factory.Setup(f => f.GetMsftStorageObjectsProvider()).Returns(msft.Object);
            return new RaidVirtualDiskService(factory.Object, (metadata ?? new Mock<IApplianceMetadataService>()).Object);
        }

        [Fact]
        public void PlansSpaceAndRaidLevelsFromFreeDisksAndPools()
        {
            var raid = new RaidFakes();
            StoragePool system = raid.Pool("p1", RaidType.RAID1, TB);
            raid.Disk(0, system);
            raid.Disk(1, system);
            // Slots 2 to 5 join no pool, giving the four free disks the space figures below are
            // built from.
            for (int slot = 2; slot < 6; slot++)
            {
                raid.Disk(slot);
            }

            var service = Service(raid, new Mock<IMsftStorageObjectsProvider>());

            // 4 free disks of 2 TB: one goes to RAID5 parity, two to RAID6; the RAID1 pool's 1 TB is less.
            Assert.Equal(6 * TB, service.GetAvailableUnallocatedSpace("c0", "32", RaidType.RAID5));
            // Worked numbers: RAID5 uses 4 × 2 TB minus one disk = 6 TB, RAID6 uses 4 × 2 TB minus
            // two disks = 4 TB.
            Assert.Equal(4 * TB, service.GetAvailableUnallocatedSpace("c0", "32", RaidType.RAID6));
            Assert.Equal(new[] { RaidType.RAID0, RaidType.RAID1, RaidType.RAID5, RaidType.RAID6, RaidType.RAID10 },
                service.GetAvailableRaidTypesForController("c0", "32").ToArray());
            // With every disk healthy the check returns without throwing.
            service.VerifyEnclosureDisksHealth("c0", "32");

            // A missing enclosure id, an unknown controller and, after disk 6 is added, a free
            // disk of 1 TB beside the 2 TB ones each end in RaidException.
            Assert.Throws<RaidException>(() => service.GetAvailableRaidTypesForController("c0", null));
            Assert.Throws<RaidException>(() => service.GetAvailableUnallocatedSpace("c9", "32", RaidType.RAID5));
            raid.Disk(6, capacity: TB);
            Assert.Throws<RaidException>(() => service.GetAvailableUnallocatedSpace("c0", "32", RaidType.RAID5));
            raid.Disk(7, status: DiskDriveStatus.BadLun);
            // Disk 7 has a fault status, and the health check must name it in its message.
            Assert.Contains("Disk 7", Assert.Throws<RaidException>(() => service.VerifyEnclosureDisksHealth("c0", "32")).Message);
            // A third busy disk beside free ones on the internal enclosure is no valid layout.
            raid.Disk(8, system);
            Assert.Throws<RaidException>(() => service.GetAvailableUnallocatedSpace("c0", "32", RaidType.RAID5));
        }

        [Fact]
        public void CreatesAFormattedVirtualDiskWithAutomountOffMeanwhile()
        {
            // Windows always has the mount manager's key; Mono's registry gets it for the test.
            string created = MountManager.Split('\\').Select((_, i) => string.Join("\\", MountManager.Split('\\').Take(i + 1)))
                .FirstOrDefault(path => { using (var key = Registry.LocalMachine.OpenSubKey(path)) return key == null; });
            // The current NoAutoMount value, null when absent, is kept so the finally block can
            // restore it.
            object before;
            using (var key = Registry.LocalMachine.OpenSubKey(MountManager))
            {
                before = key?.GetValue("NoAutoMount");
            }

            var raid = new RaidFakes();
            StoragePool pool = raid.Pool("p2", RaidType.RAID5, 4 * TB);
            var msftDisk = new Mock<IMsftDisk>();
            var partition = new Mock<IMsftPartition>();
            var volume = new Mock<IMsftVolume>();
            // Disk number 3 matches the disk system number of the volume the provider returns
            // below, which is how the new RAID volume is found as an OS disk.
            msftDisk.Setup(d => d.DiskNumber).Returns(3);
            msftDisk.Setup(d => d.CreatePartition(true, PartitionStyle.Gpt, 0, true, false)).Returns(partition.Object);
            partition.Setup(p => p.GetVolume()).Returns(volume.Object);
            var msft = new Mock<IMsftStorageObjectsProvider>();
            msft.Setup(m => m.GetDiskByNumber(3)).Returns(msftDisk.Object);
            object during = null;
            // The value is read inside the provider call, so the test sees what NoAutoMount is
            // while the volume is being created.
            raid.Provider.Setup(p => p.CreateStorageVolume(raid.Enclosure, "Repository_1", 4 * TB, RaidType.RAID5)).Returns(() =>
            {
                during = Registry.LocalMachine.OpenSubKey(MountManager).GetValue("NoAutoMount");
                return raid.Volume(pool, "Repository_1", 3, "0_1");
            });
            var service = Service(raid, msft);
            var parameters = new VirtualDiskCreationParameters
            {
                ControllerId = "c0", EnclosureId = "32", DiskName = "Repository_1", DiskSize = 4 * TB, RaidType = RaidType.RAID5, PartitionStyle = PartitionStyle.Raw
            };

            try
            {
                // Without the key the service fails with a message naming mountmgr; the key is
                // then created so the next attempt can succeed.
                if (created != null)
                {
                    Assert.Contains("mountmgr", Assert.Throws<RaidException>(() => service.CreateVirtualDisk(parameters)).Message);
                    Registry.LocalMachine.CreateSubKey(MountManager).Dispose();
                }

                // The result is the OS disk number of the new volume.
                Assert.Equal(3u, service.CreateVirtualDisk(parameters));
                Assert.Equal(1, during);
                partition.Verify(p => p.BringOnline());
                volume.Verify(v => v.Format("Repository_1"));
                Assert.Equal(0, Registry.LocalMachine.OpenSubKey(MountManager).GetValue("NoAutoMount"));

                // Enclosure 33 does not exist in RaidFakes, so creation fails, and NoAutoMount
                // must still be back at 0.
                parameters.EnclosureId = "33";
                during = null;
                Assert.Throws<RaidException>(() => service.CreateVirtualDisk(parameters));
                Assert.Equal(0, Registry.LocalMachine.OpenSubKey(MountManager).GetValue("NoAutoMount"));
            }
            finally
            {
                if (created != null)
                {
                    // Removes only the part of the path this test created, together with anything
                    // written under it.
                    Registry.LocalMachine.DeleteSubKeyTree(created, false);
                }
                else
                {
                    using (var key = Registry.LocalMachine.OpenSubKey(MountManager, true))
                    {
                        // Puts the saved value back as a DWORD, or deletes the value when it was
                        // absent before.
                        if (before == null) key.DeleteValue("NoAutoMount", false); else key.SetValue("NoAutoMount", before, RegistryValueKind.DWord);
                    }
                }
            }
        }

        // Read/UpdateProvisioningConfiguration first mount unmounted partitions under
        // Path.GetPathRoot(Environment.SystemDirectory), which throws on Mono (SystemDirectory is "");
        // the file work after that step runs here through the service's own private steps.
        [Fact]
        public void KeepsTheConfigurationOnEveryRaidVolumeAndFallsBackToTheSrmFile()
        {
            // A unique temporary folder holds three folders used as the roots of two RAID volumes
            // and one USB volume.
            string root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            string[] roots = { Path.Combine(root, "E"), Path.Combine(root, "F"), Path.Combine(root, "usb") };
            roots.ToList().ForEach(r => Directory.CreateDirectory(r));
            var msft = new Mock<IMsftStorageObjectsProvider>();
            // Each partition's access paths are a volume GUID path and one of the temporary roots,
            // and its disk reports the given bus type.
            IMsftPartition Partition(int n, DiskBusType bus)
            {
                var partition = new Mock<IMsftPartition>();
                partition.Setup(p => p.Disk).Returns(Mock.Of<IMsftDisk>(d => d.BusType == bus));
                partition.Setup(p => p.AccessPaths).Returns(new[] { @"\\?\Volume{" + n + @"}\", roots[n] });
                return partition.Object;
            }

            msft.Setup(m => m.GetAllOnlinePartitions()).Returns(new[] { Partition(0, DiskBusType.Raid), Partition(1, DiskBusType.Raid), Partition(2, DiskBusType.Usb) });
            var metadata = new Mock<IApplianceMetadataService>();
            // The metadata cache knows a single RAID disk whose only partition is at roots[1].
            var disk = new MsftDiskSummary { BusType = DiskBusType.Raid };
            disk.PartitionSummaries.Add(new MsftPartitionSummary());
            disk.PartitionSummaries[0].AccessPaths.Add(roots[1]);
            metadata.Setup(m => m.GetMsftDisksSummary()).Returns(new MsftDiskSummaryCollection { disk });
            var raid = new RaidFakes();
            var service = Service(raid, msft, metadata);
            // Calls a private instance method of the service by name and returns its result.
            object Step(string name, params object[] args) =>
                typeof(RaidVirtualDiskService).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(service, args);

            try
            {
                // Update: the same file on every RAID volume's root (found through the OS, not the cache).
                var configuration = new ProvisioningVolumesConfiguration();
                configuration.RepositoryVolumes.Add(new ProvisioningVolume { StorageVolumeName = "Repository_1", DeviceId = "0_1", MountPoint = @"E:\" });
                // With false the roots come from the MSFT provider's online partitions: both RAID
                // partitions get the file and the USB one does not, as the File.Exists check
                // shows.
                foreach (string volumeRoot in (IEnumerable<string>)Step("GetFixedDiskRoots", false))
                {
                    Step("SerializeProvisioningConfigurationThreadUnsafe", Path.Combine(volumeRoot, "ApplianceProvisioningConfiguration.xml"), configuration);
                }

                Assert.Equal(new[] { true, true, false }, roots.Select(r => File.Exists(Path.Combine(r, "ApplianceProvisioningConfiguration.xml"))));

                // Read: from the roots the metadata cache knows.
                var read = (ProvisioningVolumesConfiguration)Step("FindAndDeserializeProvisioningConfiguration", ((IEnumerable<string>)Step("GetFixedDiskRoots", true)).ToList());
                Assert.Equal(@"E:\", Assert.Single(read.RepositoryVolumes).MountPoint);

                // A box provisioned before that file has only the SRM file; backup volumes come from the controller.
                File.WriteAllText(Path.Combine(roots[0], "TorritixDL_CurrentStorageConfiguration.xml"), "<Configuration><EncapsulatedObject><Volumes>" +
                    "<Volume><DeviceID>0_1</DeviceID><Name>sv1</Name><ElementName>DL_REP1</ElementName><MountPoint>C:\\DLdisks\\DL_REP1</MountPoint><VolumeType>Repository</VolumeType><ControllerID>c0</ControllerID></Volume>" +
                    "<Volume><DeviceID>0_3</DeviceID><Name>sv3</Name><ElementName>EXT</ElementName><MountPoint>X:</MountPoint><VolumeType>External</VolumeType><ControllerID>c0</ControllerID></Volume>" +
                    "</Volumes></EncapsulatedObject></Configuration>");
                var winBackups = Mock.Of<IMsftPartition>(p => p.HasDriveLetter && p.DriveLetter == "W");
                // Disk 7's first partition has drive letter W, which gives the backup volume its
                // mount point W:\.
                msft.Setup(m => m.GetDiskByNumber(7)).Returns(Mock.Of<IMsftDisk>(d => d.GetFirstPartition() == winBackups));
                var volumes = new List<IStorageVolume> { raid.Volume(raid.Pool("p3", RaidType.RAID1, 0), "WinBackups", 7, "0_7") };

                // The SRM file lists a Repository and an External volume; only the Repository
                // entry becomes a repository volume, taking its ElementName, MountPoint and
                // ControllerID.
                read = (ProvisioningVolumesConfiguration)Step("ReadSrmConfiguration", volumes);
                ProvisioningVolume repository = Assert.Single(read.RepositoryVolumes);
                Assert.Equal(new[] { "DL_REP1", @"C:\DLdisks\DL_REP1", "c0" }, new[] { repository.StorageVolumeName, repository.MountPoint, repository.ControllerId });
                Assert.Equal(@"W:\", Assert.Single(read.BackupVolumes).MountPoint);
            }
            finally
            {
                // Recursive delete removes the roots and every file written into them.
                Directory.Delete(root, true);
            }
        }
    }
}
