/*
 * Checks the VDDK-facing classes against mocks of IVddkApi and the machine interfaces, with no
 * native library loaded. One test follows a connection factory through library start-up,
 * config-file editing, two connects and shutdown. Another checks that a disk set is built from
 * each disk's mounted handle and reads its volumes once. A third walks the two disconnect handlers
 * through their retry rules with zero timeouts, and the last reads the lines and limits the SCSI
 * and NVMe controller helpers give.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Moq;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Implementation.Virtualization;
using Replay.Common.Implementation.Virtualization.Configuring;
using Replay.Common.Implementation.Virtualization.Resilience;
using Replay.Common.Implementation.Virtualization.VMWare;
using Replay.Common.Implementation.Virtualization.Vmdk;
using Replay.Common.VddkApi.Contracts;
using Replay.Common.VddkApi.Contracts.Exceptions;
using Replay.Common.VddkApi.Contracts.NativeTypes;
using Xunit;

namespace Replay.Common.Implementation.Tests.Vddk
{
    public class VddkLibraryTests
    {
        [Fact]
        public void InitializesTheLibraryOnceWithItsConfigurationFile()
        {
            // libDir sits beside the assembly that holds VddkLibraryConnectionFactory; CodeBase is
            // a URI, so LocalPath turns it into a file path.
            string libDir = Path.Combine(Path.GetDirectoryName(new Uri(typeof(VddkLibraryConnectionFactory).Assembly.CodeBase).LocalPath), "vddk");
            string config = Path.Combine(libDir, "config.vddk");
            // This is the path the factory is expected to write as tmpDirectory and to create.
            string tempDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), @"RalriDor\VddkTempDirectory");
            // Recorded so the finally block removes the temp directory only when this test made
            // it.
            bool tempDirectoryExisted = Directory.Exists(tempDirectory);
            Directory.CreateDirectory(libDir);
            try
            {
                var api = new Mock<IVddkApi>();
                // The tmpDirectory key here sits behind "#", and the second line is a real setting
                // that must survive the edit.
                File.WriteAllText(config, "# tmpDirectory = \"old\"\nvixDiskLib.transport.LogLevel = 1");
                using (var factory = new VddkLibraryConnectionFactory(api.Object))
                {
                    factory.Connect();
                    // The argument order differs between the two calls: the factory takes the
                    // snapshot before the read-only flag, while the check below expects ConnectEx
                    // to get the flag first.
                    factory.Connect(new ConnectParameters { ServerName = "vc" }, "snapshot-1", true, "nbd");
                    // There are two connects but only one InitEx, given the library folder and the
                    // config file path.
                    api.Verify(a => a.InitEx(It.IsAny<Action<string>>(), It.IsAny<Action<string>>(), It.IsAny<Action<string>>(), libDir, config), Times.Once());
                    api.Verify(a => a.ConnectEx(It.Is<ConnectParameters>(p => p.ServerName == "vc"), true, "snapshot-1", "nbd"));
                }

                // Exit is checked after the using block, so it comes from disposing the factory
                // that started the library.
                api.Verify(a => a.Exit(), Times.Once());
                // A setting only in a comment does not count: the setting is appended.
                string[] lines = File.ReadAllLines(config);
                // lines[0], the commented line, stays in place; the LogLevel line stays second and
                // the new setting goes last.
                Assert.Equal("vixDiskLib.transport.LogLevel = 1", lines[1]);
                Assert.Equal("tmpDirectory = \"" + tempDirectory + "\"", lines.Last());
                Assert.True(Directory.Exists(tempDirectory));

                // A file with the setting is left as it is; no library, no Exit.
                File.WriteAllText(config, "  tmpDirectory = \"/var/tmp\"");
                // A fresh mock, so the Exit count below covers only the two factories made next.
                api = new Mock<IVddkApi>();
                new VddkLibraryConnectionFactory(api.Object).Connect();
                // The factory disposed here never connected, and the connected one on the line
                // above is never disposed, so neither calls Exit.
                new VddkLibraryConnectionFactory(api.Object).Dispose();
                Assert.Equal("  tmpDirectory = \"/var/tmp\"", File.ReadAllText(config));
                api.Verify(a => a.Exit(), Times.Never());
                // Doubling a brace is how a literal "{" or "}" is written in a .NET format string.
                Assert.Equal("a{{b}}", VddkLibraryConnectionFactory.ScrubMessage("a{b}"));
            }
            finally
            {
                // Deleting libDir also removes the config file written into it.
                Directory.Delete(libDir, true);
                if (!tempDirectoryExisted && Directory.Exists(tempDirectory))
                {
                    Directory.Delete(tempDirectory);
                }
            }
        }

        [Fact]
        public void OpensTheVolumesOfADiskSetOnce()
        {
            var api = new Mock<IVddkApi>();
            var handles = new List<IVddkDiskHandle>();
            // Each Open adds a new handle, so handles keeps them in call order: a gives
            // handles[0], and b with its snapshot gives the next ones, of which the check below
            // expects handles[2] to be b's mounted layer.
            api.Setup(a => a.Open(It.IsAny<IVddkConnection>(), It.IsAny<string>(), OpenFlags.ReadOnly)).Returns(() =>
            {
                handles.Add(Mock.Of<IVddkDiskHandle>());
                return handles.Last();
            });
            var connection = Mock.Of<IVddkConnection>(c => c.VddkApi == api.Object && c.IsLocal == false);
            var set = new Mock<IVddkDiskSetHandle>();
            var first = new Mock<IVddkVolumeHandle>();
            first.Setup(v => v.MountPoint).Returns("/mnt/a");
            var volumes = new Mock<IVddkVolumeHandlesCollection>();
            // The enumerator is built anew on each call, so the collection can be walked more than
            // once; the two volumes come back in this order, with ordinals 0 and 1.
            volumes.Setup(v => v.GetEnumerator()).Returns(() => new List<IVddkVolumeHandle> { first.Object, Mock.Of<IVddkVolumeHandle>() }.GetEnumerator());
            api.Setup(a => a.OpenDiskSet(It.IsAny<IList<IVddkDiskHandle>>(), true)).Returns(set.Object);
            api.Setup(a => a.GetVolumeHandles(set.Object)).Returns(volumes.Object);

            IVmdkVirtualDiskFactory factory = new VmdkVirtualDiskFactory(null);
            var disks = new IVirtualDisk[]
            {
                factory.OpenExisting(connection, "[ds] vm/a.vmdk", null, OpenFlags.ReadOnly),
                factory.OpenExisting(connection, "[ds] vm/b.vmdk", "[ds] vm/b-000001.vmdk", OpenFlags.ReadOnly)
            };
            using (IVirtualDiskSet diskSet = new VmdkVirtualDiskSet(api.Object, disks, true))
            {
                // The set is made of each disk's mounted layer.
                api.Verify(a => a.OpenDiskSet(It.Is<IList<IVddkDiskHandle>>(l => l.SequenceEqual(new[] { handles[0], handles[2] })), true));
                var found = diskSet.GetVolumes().ToList();
                Assert.Equal(new uint[] { 0, 1 }, found.Select(v => v.Ordinal));
                found[0].Mount(true);
                first.Verify(v => v.Mount(true));
                Assert.Equal("/mnt/a", found[0].MountPoint);
                // A second GetVolumes must reuse the first result, since GetVolumeHandles is
                // verified to run only once.
                diskSet.GetVolumes();
                api.Verify(a => a.GetVolumeHandles(set.Object), Times.Once());
            }

            // Disposing the set disposes both the volume collection and the set handle.
            volumes.Verify(v => v.Dispose());
            set.Verify(s => s.Dispose());
            // Only VMDKs make a set.
            Assert.Throws<InvalidCastException>(() => new VmdkVirtualDiskSet(api.Object, new[] { Mock.Of<IVirtualDisk>() }, false));
        }

        [Fact]
        public void RetriesAnActionOnlyWhileADisconnectCanBeHandled()
        {
            // Both timeouts are zero, so no retry window is open until a later step widens one.
            var settings = new CommonExportConfiguration { RetryFailedOperationTimeoutMinutes = 0, RetryVddkApiTimeoutMinutes = 0 };
            // ReadConfiguration returns this same object, so changing its fields later in the test
            // changes what the handlers see.
            var configuration = Mock.Of<IExportConfigurationService>(c => c.ReadConfiguration() == settings);
            var vm = new Mock<IVddkApiVirtualMachine>();
            vm.Setup(m => m.SupportsReconnection).Returns(true);
            var failure = new IOException("network");
            int runs = 0;
            // Every run throws the same instance, so Assert.Same can tell the action's own failure
            // from a wrapper.
            Action failing = () => { runs++; throw failure; };

            // The connection is lost and not back within the (zero) timeout: the proxy is stopped
            // and the action's own failure comes back.
            vm.Setup(m => m.VerifyConnect()).Throws(new IOException("down"));
            var vddk = new VddkApiDisconnectHandler(configuration, vm.Object, CancellationToken.None);
            Assert.Same(failure, Assert.Throws<IOException>(() => vddk.ExecuteWithRetry(failing, "write")));
            vm.Verify(m => m.StopVddkApiProxyProcess(), Times.Once());

            // The connection is fine: a failure is a plain error, retried only within the VDDK timeout.
            vm.Setup(m => m.VerifyConnect());
            // With the connection up, the failure comes back as the inner exception of a
            // TimeoutException once the zero VDDK window is spent.
            Assert.Same(failure, Assert.Throws<TimeoutException>(() => vddk.ExecuteWithRetry(failing, "write")).InnerException);
            // Even with a 5-minute VDDK window, the library failure below comes back as the same
            // object, not wrapped in a timeout.
            settings.RetryVddkApiTimeoutMinutes = 5;
            var repair = new VddkApiOperationFailedException("repair", new VddkApiException("repair", 16006));
            Assert.Same(repair, Assert.Throws<VddkApiOperationFailedException>(() => vddk.ExecuteWithRetry(() => throw repair, "write")));
            int before = runs;
            // A successful action runs exactly once.
            vddk.ExecuteWithRetry(() => runs++, "write");
            Assert.Equal(before + 1, runs);

            // A machine that can't reconnect: the failure comes back, and later actions are not retried.
            var regularVm = new Mock<IVirtualMachine>();
            // SupportsReconnection is still false here, Moq's default for a bool.
            var regular = new RegularDisconnectHandler(configuration, regularVm.Object, CancellationToken.None);
            Assert.Same(failure, Assert.Throws<IOException>(() => regular.ExecuteWithRetry(failing, "write", disks => { })));
            regularVm.Setup(m => m.SupportsReconnection).Returns(true);
            // Turning SupportsReconnection on after the first failure still leaves VerifyConnect
            // uncalled.
            Assert.Throws<IOException>(() => regular.ExecuteWithRetry(failing, "write"));
            regularVm.Verify(m => m.VerifyConnect(), Times.Never());

            // A failure with no disconnect seen waits before its one more attempt; cancelling ends the wait.
            using (var cancellation = new CancellationTokenSource())
            {
                // Checking the connection cancels the token, so the wait before the next attempt
                // ends with OperationCanceledException instead of running out.
                regularVm.Setup(m => m.VerifyConnect()).Callback(() => cancellation.Cancel());
                regular = new RegularDisconnectHandler(configuration, regularVm.Object, cancellation.Token);
                Assert.Throws<OperationCanceledException>(() => regular.ExecuteWithRetry(failing, "write"));
            }
        }

        [Fact]
        public void WritesTheVmxLinesOfEachControllerKind()
        {
            // For guest "windows8Server64Guest" the helper picks lsisas1068 with 4 controllers of
            // 16 targets; for "winNetStandard-64" it picks lsilogic.
            var scsi = new VmwareScsiControllerInformationHelper(true, "windows8Server64Guest");
            Assert.Equal(new object[] { "lsisas1068", 4, 16 }, new object[] { scsi.ControllerVirtualDevice, scsi.MaxControllersCount, scsi.MaxTargetsPerControllerCount });
            Assert.Equal("lsilogic", new VmwareScsiControllerInformationHelper(true, "winNetStandard-64").ControllerVirtualDevice);
            // DiskControllerTemplate takes the controller index as {0} and the device name as {1},
            // and each line ends in CRLF.
            Assert.Equal("scsi1.present = \"TRUE\"\r\nscsi1.virtualDev = \"lsisas1068\"\r\n",
                string.Format(scsi.DiskControllerTemplate, 1, scsi.ControllerVirtualDevice));
            IVmwareControllerInformationHelper nvme = new VmwareNVMeControllerInformationHelper();
            // Round trip: the three values put into DiskTemplate come back as regex groups 1 to 3.
            var match = nvme.DiskEntryRegex.Match(string.Format(nvme.DiskTemplate, 0, 2, "a.vmdk"));
            Assert.Equal(new[] { "0", "2", "a.vmdk" }, new[] { match.Groups[1].Value, match.Groups[2].Value, match.Groups[3].Value });
        }
    }
}
