/*
 * Exercises the RAID object model built with RaidFakes: a controller with one enclosure, two pools
 * and five disks, against which summaries, free-disk lookup, failure flags and volume deletion are
 * checked. The second test swaps the command-line helper's private static process-runner factory
 * by reflection, so each command LsiStorageObjectsProvider would run is recorded and answered with
 * queued output, then puts the real factory back. The third test drives
 * StorageObjectsProviderFactory through a mocked configuration service and WMI wrapper, checking
 * which provider type comes back and which namespace, retry settings and queries reach WMI.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Reflection;
using Moq;
using Replay.Common.Contracts.OperatingSystem.Provisioning;
using Replay.Common.Contracts.OperatingSystem.Provisioning.Metadata;
using Replay.Common.Contracts.OperatingSystem.Provisioning.RaidObjects;
using Replay.Common.Contracts.Utilities.ProcessRunner;
using Replay.Common.Contracts.Utilities.StatusWriter;
using Replay.Common.Contracts.WmiApi;
using Replay.Common.Implementation.OperatingSystem.Provisioning.RaidObjects;
using Replay.ServiceHost.Contracts.Configuration;
using Xunit;
using static Replay.Common.Implementation.Tests.OperatingSystem.RaidFakes;

namespace Replay.Common.Implementation.Tests.OperatingSystem
{
    public class RaidObjectsTests
    {
        [Fact]
        public void SummarizesTheControllerDownToItsDriveSlots()
        {
            var raid = new RaidFakes(state: HealthState.Critical);
            // p2 has zero capacity; it exists only so disk 2 is busy without belonging to the
            // volume's pool.
            StoragePool pool = raid.Pool("p1", RaidType.RAID5, TB), other = raid.Pool("p2", RaidType.RAID1, 0);
            raid.Disk(0, pool);
            // Disk 1 is the only disk given a fault status, so it alone should report HasFailures
            // and decide the summary's state.
            raid.Disk(1, pool, DiskDriveStatus.BadLun, state: HealthState.MajorFailure);
            raid.Disk(2, other);
            // Disk 3 joins no pool and is the one free slot; disk 4 is removed, so it is still
            // listed as a slot but is neither free nor returned by GetFreeDisks.
            raid.Disk(3);
            raid.Disk(4, removed: true);
            // The volume sits on p1, so its summary must list exactly disks 0 and 1; 2 is its disk
            // system number and "0_1" its device id.
            StorageVolume volume = raid.Volume(pool, "Repository_1", 2, "0_1");

            RaidControllerSummary summary = raid.Controller.GetControllerSummary();
            EnclosureSummary enclosure = Assert.Single(summary.EnclosuresSummary);
            Assert.Equal(new[] { "Disk 0", "Disk 1", "Disk 2", "Disk 3", "Disk 4" }, enclosure.DriveSlotsSummary.Select(s => s.Name));
            Assert.Equal(new[] { false, false, false, true, false }, enclosure.DriveSlotsSummary.Select(s => s.IsFreeSlot));
            // A critical controller reports its worst drive.
            Assert.Equal(HealthState.MajorFailure, summary.State);
            // Controller id, enclosure id and enclosure name are the values RaidFakes gives its
            // default controller and enclosure.
            Assert.Equal(new[] { "c0", "32", "Internal", "PERC" }, new[] { enclosure.ControllerId, enclosure.Id, enclosure.Name, summary.Name });

            StorageVolumeSummary volumeSummary = Assert.Single(raid.Controller.GetStorageVolumes()).GetStorageVolumeSummary();
            Assert.Equal(new[] { "Disk 0", "Disk 1" }, volumeSummary.DriveSlotsSummary.Select(s => s.Name));
            Assert.Equal(new object[] { RaidType.RAID5, "c0", "32", 2u, "Internal" },
                new object[] { volumeSummary.RaidLevel, volumeSummary.ControllerId, volumeSummary.EnclosureId, volumeSummary.DiskSystemNumber, Assert.Single(volumeSummary.EnclosuresName) });
            Assert.Equal(new[] { "Disk 3" }, raid.Enclosure.GetFreeDisks().Select(d => d.Name));
            Assert.Equal(new[] { false, true, false, false, false }, raid.Disks.Select(d => d.HasFailures));

            // Settings the provider can't give read as none; volumes of other enclosures can't be deleted here.
            Assert.Null(raid.Controller.GetControllerStorageSettings(RaidType.Raw));
            // An enclosure with another id on the same controller and provider; deleting a volume
            // through it must throw, while the owning enclosure passes the call on to the
            // provider.
            var foreign = new Enclosure(raid.Provider.Object, raid.Controller, "33", "MD", "ST2", 0, "1", 1, "MD1200", "c0_33");
            Assert.Throws<InvalidOperationException>(() => foreign.DeleteStorageVolume(volume));
            raid.Enclosure.DeleteStorageVolume(volume);
            raid.Provider.Verify(p => p.DeleteStorageVolume(volume));
        }

        [Fact]
        public void LsiProviderDrivesPercCliWithTheDiskAndVolumeNumbers()
        {
            var commands = new List<string>();
            // One output is consumed per started process: the two action commands get empty
            // output, then the initialization polls see "In progress" and then "Not in progress",
            // so polling stops after exactly two show commands.
            var outputs = new Queue<string>(new[] { "", "", "{\"Status\" : \"In progress\"}", "{\"Status\" : \"Not in progress\"}" });
            var runners = new Mock<IProcessRunnerFactory>();
            // Each created runner records its full command line, and its Start writes the next
            // queued output to the status writer the provider passed in, which is where the
            // provider reads the command's result.
            runners.Setup(f => f.Create(It.IsAny<ProcessStartInfo>(), It.IsAny<IStatusWriter>(), false, false)).Returns((ProcessStartInfo info, IStatusWriter writer, bool _, bool __) =>
            {
                commands.Add(info.FileName + " " + info.Arguments);
                var runner = new Mock<IProcessRunner>();
                runner.Setup(r => r.Start()).Callback(() => writer.WriteStatus(outputs.Count > 0 ? outputs.Dequeue() : ""));
                return runner.Object;
            });
            // The factory is a private static field, so it is restored in the finally block;
            // otherwise later tests in the process would keep using this mock.
            FieldInfo factoryField = typeof(LsiStorageObjectsProvider).Assembly
                .GetType("Replay.Common.Implementation.OperatingSystem.Provisioning.PercCliHelper")
                .GetField("ProcessRunnerFactory", BindingFlags.NonPublic | BindingFlags.Static);
            object realFactory = factoryField.GetValue(null);
            factoryField.SetValue(null, runners.Object);

            var raid = new RaidFakes();
            var wmi = new Mock<IWmiWrapperFactory>();
            var lsi = new LsiStorageObjectsProvider(wmi.Object, 2, TimeSpan.Zero);
            try
            {
                // Worked trace: device id "0_5" becomes -L5 and the controller index becomes -A0
                // in the boot-drive command.
                lsi.SetStorageVolumeBootable(raid.Volume(raid.Pool("p1", RaidType.RAID1, 0), "OS", 0, "0_5"));
                lsi.StopDiskClearOperation(raid.Disk(4));
                // A disk in slot -1 produces no command at all: the expected list has only four
                // entries.
                lsi.StopDiskClearOperation(raid.Disk(-1));
            }
            finally
            {
                factoryField.SetValue(null, realFactory);
            }

            const string PercCli = @"C:\Torritix_OEM\BMR\perccli64.exe ";
            // Slot 4 in enclosure 32 appears as [32:4] in the stop command and as /c0/e32/s4 in
            // both status polls.
            Assert.Equal(new[] { "-AdpBootDrive -Set -L5 -A0", "-PDClear -Stop -PhysDrv [32:4] -a0", "/c0/e32/s4 show initialization J", "/c0/e32/s4 show initialization J" }
                .Select(a => PercCli + a), commands);
            // None of these calls go through WMI; the provider reaches the controller only through
            // the command line here.
            wmi.VerifyNoOtherCalls();
        }

        [Fact]
        public void FactoryGivesTheLsiProviderOnTheVendorNamespaceAndTheStorageCopyForMsft()
        {
            var wrapper = new Mock<IWmiWrapper>();
            // Every query returns no rows, so both providers report empty controller and partition
            // lists below.
            wrapper.Setup(w => w.ExecuteQuery(It.IsAny<string>())).Returns(new ManagementObject[0]);
            var wmi = new Mock<IWmiWrapperFactory>();
            wmi.Setup(f => f.Create(It.IsAny<string>(), It.IsAny<uint>(), It.IsAny<TimeSpan>())).Returns(wrapper.Object);
            var settings = new StorageObjectsProviderFactoryConfiguration { UseLsiProvider = false, RetryCount = 4, RetryWaitTimeout = TimeSpan.FromSeconds(9) };
            var configuration = new Mock<IConfigurationService>();
            // The configuration mock hands back the same settings object on every read, so
            // flipping UseLsiProvider below takes effect on the next GetStorageObjectsProvider
            // call.
            configuration.Setup(c => c.ReadSingleSettingOrDefault(StorageObjectsProviderFactory.RegisteredProfileProviderConfigurationName,
                It.IsAny<Func<StorageObjectsProviderFactoryConfiguration>>())).Returns(() => settings);
            var factory = new StorageObjectsProviderFactory(wmi.Object, configuration.Object);

            // With UseLsiProvider false the factory has no provider to give and throws.
            Assert.Throws<NotSupportedException>(() => factory.GetStorageObjectsProvider());
            settings.UseLsiProvider = true;
            IStorageObjectsProvider provider = factory.GetStorageObjectsProvider();
            Assert.IsType<LsiStorageObjectsProvider>(provider);
            Assert.Empty(provider.GetControllers());
            Assert.IsType<Replay.Common.Implementation.Storage.StorageMsftWmi.MsftStorageObjectsProvider>(factory.GetMsftStorageObjectsProvider());
            Assert.Empty(factory.GetMsftStorageObjectsProvider().GetAllOnlinePartitions());
            // The namespace, RetryCount 4 and RetryWaitTimeout of 9 s from the settings reach the
            // WMI wrapper factory unchanged.
            wmi.Verify(f => f.Create(@"\root\lsimr13", 4u, TimeSpan.FromSeconds(9)));
            wrapper.Verify(w => w.ExecuteQuery("SELECT * FROM LSIESG_MegaRAIDHBA"));
            // Online partitions are read with a query filtered on IsOffline=False.
            wrapper.Verify(w => w.ExecuteQuery("SELECT * FROM MSFT_Partition WHERE IsOffline=False"));
        }
    }
}
