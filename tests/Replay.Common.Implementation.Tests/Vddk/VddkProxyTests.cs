/*
 * Runs VddkApiProxy end to end, except that each proxy process is a short "sleep" started by
 * Runner. Proxy builds every proxy from on-disk settings and a mocked runner. Some tests keep
 * disks as local files through CommonClientFactory; others mock the client so that a call hangs or
 * fails on a chosen process. Two fields steer Runner: _signalStart decides whether the start event
 * is set and how long the proxy waits, and _runsWithoutPort makes the next starts report no port.
 * Every started process goes into _processes, whose count and exit state the tests assert. Dispose
 * releases the proxies first, then kills what still runs and deletes the files.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Moq;
using Replay.Common.Client;
using Replay.Common.Containers.Implementation.Buffers;
using Replay.Common.Contracts.Export;
using Replay.Common.Contracts.Utilities.ProcessRunner;
using Replay.Common.Contracts.Utilities.StatusWriter;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Virtualization.VddkApi;
using Replay.Common.Contracts.Win32Api;
using Replay.Common.Implementation.Utilities.StatusWriter;
using Replay.Common.Implementation.Virtualization.VddkApi;
using Replay.Common.Implementation.Virtualization.Vmdk;
using Replay.Common.VddkApi.Contracts;
using Replay.Common.VddkApi.Contracts.Exceptions;
using Replay.Common.VddkApi.Contracts.NativeTypes;
using Replay.ServiceHost.Contracts.Certificates;
using Replay.ServiceHost.Contracts.Services;
using Replay.ServiceHost.Implementation.Configuration;
using WCFClientBase;
using Xunit;
using ConnectParameters = Replay.Common.VddkApi.Contracts.NativeTypes.ConnectParameters;
using CreateParameters = Replay.Common.VddkApi.Contracts.NativeTypes.CreateParameters;

namespace Replay.Common.Implementation.Tests.Vddk
{
    /// <summary>
    /// VddkApiFactory's proxy copies VMwareProxy.Service.exe and starts the copy through the process
    /// runner (a fake that starts "sleep", reports a port and signals the start event); the client
    /// factory's stand-in keeps disks as files under a temp folder.
    /// </summary>
    [Collection("VMwareProxy.Service.exe")]
    public sealed class VddkProxyTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly string _proxyExe = Path.Combine(Path.GetDirectoryName(typeof(VddkApiProxy).Assembly.Location), "VMwareProxy.Service.exe");
        private readonly List<Process> _processes = new List<Process>();
        private readonly List<IDisposable> _apis = new List<IDisposable>();
        /// <summary>
        /// Read by Proxy for the start timeout and by Runner at each start, so it must be set
        /// before Proxy is called.
        /// </summary>
        private bool _signalStart = true;
        /// <summary>
        /// Runner tests this with a postfix decrement. Starting at 1, the first start sees 1 and
        /// reports no port. The value is then 0, and later starts report the port while it goes
        /// negative.
        /// </summary>
        private int _runsWithoutPort;

        public VddkProxyTests()
        {
            Directory.CreateDirectory(Path.Combine(_folder, "datastores"));
            File.WriteAllText(_proxyExe, "stand-in");
            File.WriteAllText(_proxyExe + ".config", "<configuration/>");
        }

        public void Dispose()
        {
            // Proxies are disposed first; only processes still running after that are killed.
            _apis.ForEach(api => api.Dispose());
            foreach (Process process in _processes.Where(p => !p.HasExited))
            {
                process.Kill();
            }

            // A copy whose start failed is left behind.
            foreach (string copy in Directory.GetFiles(Path.GetDirectoryName(_proxyExe), "VMProxy_Export_*"))
            {
                File.Delete(copy);
            }

            File.Delete(_proxyExe);
            File.Delete(_proxyExe + ".config");
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void StartsTheProxyAndKeepsDisksThroughIt()
        {
            // Disks created through this proxy are kept under the datastores folder.
            var api = Proxy(new CommonClientFactory(Path.Combine(_folder, "datastores")));
            IVmdkVirtualDiskFactory factory = new VmdkVirtualDiskFactory(Mock.Of<IWin32>());
            using (IVddkConnection connection = api.Connect(new ConnectParameters()))
            {
                // Default ConnectParameters give a local connection, and connecting has started
                // exactly one process.
                Assert.True(connection.IsLocal);
                Assert.Equal(1, _processes.Count);
                string path = Path.Combine(_folder, "disk.vmdk");
                using (IVmdkVirtualDisk created = factory.CreateNew(connection, HardwareVersion.VirtualHardwareVersion10, path, 4096, false, null, null))
                {
                    // The disk comes back open: it is written through at once.
                    created.Write(VirtualDiskTarget.Data, 2, 1, 512, new AdHocBuffer<byte>(Enumerable.Repeat((byte)7, 512).ToArray()));
                    Assert.Equal("63", created.ReadCustomMetadata(VirtualDiskTarget.Data, "geometry.sectors"));
                    Assert.Equal("1", created.ReadCustomMetadata(VirtualDiskTarget.Data, "geometry.cylinders"));
                }

                // 4096 sectors * 512 bytes = 2,097,152 bytes, so the file holds the whole
                // capacity.
                Assert.Equal(4096 * 512, new FileInfo(path).Length);
                using (var disk = (VmdkVirtualLocalDisk)factory.OpenExisting(connection, path, null))
                {
                    var buffer = new AdHocBuffer<byte>(new byte[1024]);
                    // This reads 2 sectors starting at sector 1. Byte 511 is the last byte of
                    // sector 1, never written, so it is 0. Byte 512 is the first byte of sector 2,
                    // so it is 7.
                    disk.Read(VirtualDiskTarget.Data, 1, 2, 512, buffer);
                    Assert.Equal(new byte[] { 0, 7 }, new[] { buffer.Block[511], buffer.Block[512] });
                    Guid image = disk.ImageUuid;

                    // After the snapshot, the disk's parent is the base image and its snapshot
                    // file is the child path.
                    disk.TakeSnapshot(null, null);
                    Assert.Equal(new object[] { true, image, disk.GetChildDiskPath(), "file" },
                        new object[] { disk.HasSnapshot, disk.ParentUuid, disk.SnapshotFileName, disk.GetTransportMode() });
                    // The factory's rule reads a disk's name without its extension, as its remote "-000001" branch must.
                    Assert.True(factory.IsSnapshot(connection, Path.ChangeExtension(disk.SnapshotFileName, null)));
                    // Zeros written to sector 2 of the snapshot leave the base's 7 in place.
                    disk.Write(VirtualDiskTarget.Snapshot, 2, 1, 512, new AdHocBuffer<byte>(new byte[512]));
                    disk.Read(VirtualDiskTarget.Base, 2, 1, 512, buffer);
                    Assert.Equal(7, buffer.Block[0]);
                }

                Assert.Throws<FileNotFoundException>(() => factory.OpenExisting(connection, Path.Combine(_folder, "none.vmdk"), null));
            }
        }

        [Fact]
        public void OpensDisksOnTheServerAndTellsSnapshotNamesAndGeometry()
        {
            var api = Proxy(new CommonClientFactory(Path.Combine(_folder, "datastores")));
            IVmdkVirtualDiskFactory factory = new VmdkVirtualDiskFactory(Mock.Of<IWin32>());
            var server = new ConnectParameters { ServerName = "vc", VmxSpec = "moref=vm-1" };
            string local = Path.Combine(_folder, "base.vmdk");
            using (IVddkConnection connection = api.Connect(new ConnectParameters()))
            {
                factory.CreateNew(connection, HardwareVersion.VirtualHardwareVersion7, local, 100, true, null, null).Dispose();
                // On a local connection a "-snapshot" name counts as a snapshot and a "-000001"
                // name does not; on the remote connection below the "-000001" name does.
                Assert.True(factory.IsSnapshot(connection, "disk-snapshot"));
                Assert.False(factory.IsSnapshot(connection, "disk-000001"));
            }

            var create = new CreateParameters { CapacityInSectors = 100 };
            // The local base is cloned to two remote paths, a base name and its "-000001" child,
            // each with 100 sectors.
            api.CloneDiskFromLocalToRemote("[ds1] vm/vm.vmdk", local, server, create, "nbd");
            api.CloneDiskFromLocalToRemote("[ds1] vm/vm-000001.vmdk", local, server, create, "nbd");
            // The transport list is "hotadd:nbd", and the open disk later reports "hotadd".
            using (IVddkConnection remote = api.ConnectEx(server, false, "snapshot-1", "hotadd:nbd"))
            {
                Assert.True(factory.IsSnapshot(remote, "[ds1] vm/vm-000001"));
                // Creating a new disk over a remote connection is refused.
                Assert.Throws<InvalidOperationException>(() => factory.CreateNew(remote, HardwareVersion.VirtualHardwareVersion10, "[ds1] vm/new.vmdk", 8, false, null, null));
                using (var disk = (VmdkVirtualDisk)factory.OpenExisting(remote, "[ds1] vm/vm.vmdk", "[ds1] vm/vm-000001.vmdk"))
                {
                    disk.TakeSnapshot(null, null);
                    // image is read while the base is mounted, and after MountSnapshot it must
                    // equal the snapshot's parent uuid.
                    disk.MountBase();
                    Guid image = disk.ImageUuid;
                    disk.MountSnapshot();
                    Assert.Equal(new object[] { image, "hotadd", 100UL }, new object[] { disk.ParentUuid, disk.GetTransportMode(), disk.TotalSectorCapacity });
                    // The base can't be deleted from an open disk that has a snapshot.
                    Assert.Throws<InvalidOperationException>(() => disk.Delete(VirtualDiskTarget.Base));
                }
            }

            // One cylinder is 255 heads * 63 sectors = 16065 sectors, and sectors count from 1. So
            // 16065 is cylinder 1, head 0, sector 1. 16128 = 16065 + 63 is cylinder 1, head 1,
            // sector 1. 62 is sector 63 of cylinder 0.
            Assert.Equal(Tuple.Create<ushort, ushort, ushort>(1, 0, 1), factory.TranslateSectorOffsetToChsTuple(16065));
            Assert.Equal(Tuple.Create<ushort, ushort, ushort>(1, 1, 1), factory.TranslateSectorOffsetToChsTuple(16128));
            Assert.Equal(Tuple.Create<ushort, ushort, ushort>(0, 0, 63), factory.TranslateSectorOffsetToChsTuple(62));
            // 1024 * 16065 lies past the last cylinder, 1023, and comes back as (1023, 255, 63).
            Assert.Equal(Tuple.Create<ushort, ushort, ushort>(1023, 255, 63), factory.TranslateSectorOffsetToChsTuple(1024UL * 16065));
        }

        [Fact]
        public void RecreatesADiskOverItsOwnStaleLockOnly()
        {
            var api = Proxy(new CommonClientFactory(Path.Combine(_folder, "datastores")));
            var win32 = new Mock<IWin32>();
            // The target is on a mapped drive: the disk is made in the temp folder and copied.
            string name = Guid.NewGuid().ToString("N") + ".vmdk", path = Path.Combine(_folder, name);
            // Returning a UNC path is what puts path on a mapped drive for the factory.
            win32.Setup(w => w.GetUncPathForMappedDrive(path)).Returns(@"\\server\share\" + name);
            // File.Copy here does not overwrite, so each copy works only once the old disk at path
            // is gone.
            win32.Setup(w => w.CopyFile(It.IsAny<string>(), path, true)).Callback((string from, string to, bool failIfExists) => File.Copy(from, to));
            IVmdkVirtualDiskFactory factory = new VmdkVirtualDiskFactory(win32.Object);
            using (IVddkConnection connection = api.Connect(new ConnectParameters()))
            {
                factory.CreateNew(connection, HardwareVersion.VirtualHardwareVersion10, path, 8, false, null, null).Dispose();
                // The temporary file is removed once it has been copied.
                Assert.False(File.Exists(Path.Combine(Path.GetTempPath(), name)));

                // A lock left on this machine by this process (the core service) is removed.
                Directory.CreateDirectory(path + ".lck");
                // The lock names this machine and this process's name.
                File.WriteAllLines(Path.Combine(path + ".lck", "M1.lck"), new[] { "hostname=" + Environment.MachineName, "process=" + Process.GetCurrentProcess().ProcessName });
                factory.CreateNew(connection, HardwareVersion.VirtualHardwareVersion10, path, 16, false, null, null).Dispose();
                // 16 sectors * 512 = 8192 bytes, so the old 8-sector disk was really replaced.
                Assert.Equal(16 * 512, new FileInfo(path).Length);

                // Another machine's lock stays, and the delete failure reaches the caller.
                Directory.CreateDirectory(path + ".lck");
                File.WriteAllLines(Path.Combine(path + ".lck", "M2.lck"), new[] { "hostname=other", "process=vmware-vmx" });
                var error = Assert.Throws<VddkApiDeleteFailedException>(() => factory.CreateNew(connection, HardwareVersion.VirtualHardwareVersion10, path, 8, false, null, null));
                // The inner library error carries VixError.FileIsLocked.
                Assert.Equal(VixError.FileIsLocked, ((VddkApiException)error.InnerException).Error);
                // None of these failures started another proxy process.
                Assert.Single(_processes);
            }
        }

        [Fact]
        public void RestartsTheProxyAndRetriesOnceButPassesLibraryErrorsOn()
        {
            var first = new Mock<IVddkApiManagementCommonClient>();
            var second = new Mock<IVddkApiManagementCommonClient>();
            var clientFactory = new Mock<ICommonClientFactory>();
            // The choice is made each time Create is called: with exactly one process started the
            // client answers through first, otherwise through second.
            clientFactory.Setup(f => f.Create(It.IsAny<Uri>())).Returns(() =>
            {
                // The first process's client, then the next ones'.
                var client = new Mock<ICommonClient>();
                client.Setup(c => c.VddkApiManagement).Returns(_processes.Count == 1 ? first.Object : second.Object);
                client.Setup(c => c.TimeoutSettings).Returns(new TimeoutSettings());
                return client.Object;
            });
            // Connect on first returns 1, which the calls below see as connection id "1".
            first.Setup(c => c.Connect(It.IsAny<Replay.Common.Contracts.Virtualization.VddkApi.ConnectParameters>())).Returns(1);
            // first times out on a.vmdk, while second answers true for it.
            first.Setup(c => c.DiskExists("a.vmdk", "1")).Throws(new ServiceMethodCallTimedOutException("hang"));
            second.Setup(c => c.DiskExists("a.vmdk", "1")).Returns(true);
            var lost = new VddkApiOperationFailedException("lost", new VddkApiException("lost", 4));
            // The library error reaches the proxy wrapped in ClientServerErrorException.
            second.Setup(c => c.Delete("a.vmdk", "1")).Throws(new ClientServerErrorException("lost", lost));
            second.Setup(c => c.DiskExists("b.vmdk", "1")).Throws(new TimeoutException());

            var api = Proxy(clientFactory.Object);
            IVddkConnection connection = api.Connect(new ConnectParameters());
            // A hang kills the process, starts a new one and asks it again.
            Assert.True(api.DiskExists(connection, "a.vmdk"));
            Assert.Equal(2, _processes.Count);
            // The hung process was killed: it exits within 5 seconds although sleep would run for
            // 30.
            Assert.True(_processes[0].WaitForExit(5000));
            // A library error comes back unwrapped, with no restart.
            Assert.Same(lost, Assert.Throws<VddkApiOperationFailedException>(() => api.Delete(connection, "a.vmdk")));
            Assert.Equal(2, _processes.Count);
            // A failed retry is reported as the proxy's failure (after one more restart).
            Assert.IsType<TimeoutException>(Assert.Throws<VddkApiProxyFailedException>(() => api.DiskExists(connection, "b.vmdk")).InnerException);
            // The b.vmdk call starts two more processes, taking the count from 2 to 4, before it
            // fails.
            Assert.Equal(4, _processes.Count);
        }

        [Fact]
        public void StartsAgainAfterABadPortButFailsWithoutTheStartSignal()
        {
            // A process that reports no port is killed and another one started.
            _runsWithoutPort = 1;
            // With one run that reports no port, Connect still succeeds on the second process.
            Proxy(new CommonClientFactory(_folder)).Connect(new ConnectParameters()).Dispose();
            Assert.Equal(2, _processes.Count);
            // The process that reported no port was killed rather than left to run its 30 seconds.
            Assert.True(_processes[0].WaitForExit(5000));

            // Set before Proxy, so the start timeout drops to 0.2 seconds; Runner also stops
            // setting the event, so the start times out.
            _signalStart = false;
            var api = Proxy(new CommonClientFactory(_folder));
            Assert.Throws<VddkApiProxyFailedException>(() => api.Connect(new ConnectParameters()));
        }

        [Fact]
        public void FailsToStartWhenTheProxyExecutableCannotBeCopied()
        {
            var api = Proxy(new CommonClientFactory(_folder));
            // With the executable gone, the copy that Runner expects cannot be made.
            File.Delete(_proxyExe);
            try
            {
                // Connect runs on a task so a hang ends the test after 60 seconds instead of
                // blocking it; Wait wraps the failure in AggregateException.
                Task connect = Task.Run(() => api.Connect(new ConnectParameters()));
                Assert.IsType<VddkApiProxyFailedException>(Assert.Throws<AggregateException>(() => connect.Wait(TimeSpan.FromSeconds(60))).InnerException);
            }
            finally
            {
                File.WriteAllText(_proxyExe, "stand-in");
            }
        }

        [Fact]
        public void OpensTwoDisksAsASetAndMountsAVolumeOfTheirPartitions()
        {
            // 16384 sectors * 512 bytes = 8 MiB per disk.
            const ulong Sectors = 16384;
            var api = Proxy(new CommonClientFactory(Path.Combine(_folder, "datastores")));
            IVmdkVirtualDiskFactory factory = new VmdkVirtualDiskFactory(Mock.Of<IWin32>());
            using (IVddkConnection connection = api.Connect(new ConnectParameters()))
            {
                // An MBR disk with two partitions, then a GPT disk with one.
                List<IVmdkVirtualDisk> disks = new[] { "mbr", "gpt" }.Select(name =>
                {
                    IVmdkVirtualDisk disk = factory.CreateNew(connection, HardwareVersion.VirtualHardwareVersion10, Path.Combine(_folder, name + ".vmdk"), Sectors, false, null, null);
                    // The partition table is built in a memory image of the full disk size and
                    // then written to the disk in one call.
                    var image = new MemoryStream(new byte[Sectors * 512]);
                    // Ownership.None leaves the MemoryStream under this code's control, since it
                    // is still read below.
                    using (var raw = new DiscUtils.Raw.Disk(image, DiscUtils.Streams.Ownership.None))
                    {
                        if (name == "gpt")
                        {
                            DiscUtils.Partitions.GuidPartitionTable.Initialize(raw).Create(DiscUtils.Partitions.WellKnownPartitionType.WindowsNtfs, false);
                        }
                        else
                        {
                            DiscUtils.Partitions.BiosPartitionTable table = DiscUtils.Partitions.BiosPartitionTable.Initialize(raw);
                            // Two partitions of 2 << 20 = 2,097,152 bytes each, with the first
                            // marked active.
                            table.Create(2 << 20, DiscUtils.Partitions.WellKnownPartitionType.WindowsNtfs, true);
                            table.Create(2 << 20, DiscUtils.Partitions.WellKnownPartitionType.WindowsFat, false);
                        }
                    }

                    disk.Write(VirtualDiskTarget.Data, 0, Sectors, 512, new AdHocBuffer<byte>(image.ToArray()));
                    return disk;
                }).ToList();

                using (var set = new VmdkVirtualDiskSet(api, disks, false))
                {
                    IVirtualDiskVolume[] volumes = set.GetVolumes().ToArray();
                    // Volumes are numbered across the set in disk order: the MBR disk's two
                    // partitions get 0 and 1, and the GPT disk's one gets 2.
                    Assert.Equal(new uint[] { 0, 1, 2 }, volumes.Select(volume => volume.Ordinal));
                    volumes[2].Mount(true);
                    // Mounting volume 2 gives it the GPT disk's path plus "#1" and leaves volume 1
                    // unmounted.
                    Assert.Equal(new object[] { true, Path.Combine(_folder, "gpt.vmdk") + "#1", false },
                        new object[] { volumes[2].IsMounted, volumes[2].MountPoint, volumes[1].IsMounted });
                    volumes[2].Dismount(false);
                    Assert.Null(volumes[2].MountPoint);
                }

                // The disks are disposed only after the set that used them.
                disks.ForEach(disk => disk.Dispose());
            }
        }

        private VddkApiProxy Proxy(ICommonClientFactory clientFactory)
        {
            // Settings are rewritten on every call, so the start timeout follows _signalStart's
            // value at this moment.
            var configuration = new ConfigurationService(Path.Combine(_folder, "settings"));
            configuration.WriteSingleSetting("VMProxy", new VMwareProxyServiceConfiguration
            {
                StartTimeout = TimeSpan.FromSeconds(_signalStart ? 10 : 0.2),
                StopTimeout = TimeSpan.FromSeconds(0.3),
                HostAddress = "127.0.0.1"
            });
            var statusWriters = new Mock<IStatusWriterFactory>();
            statusWriters.Setup(f => f.Create(It.IsAny<System.Text.StringBuilder>(), It.IsAny<System.Text.StringBuilder>()))
                .Returns((System.Text.StringBuilder output, System.Text.StringBuilder error) => new StatusWriterString(output, error));
            var runners = new Mock<IProcessRunnerFactory>();
            runners.Setup(f => f.Create(It.IsAny<ProcessStartInfo>(), It.IsAny<IStatusWriter>(), false, false))
                .Returns((ProcessStartInfo info, IStatusWriter writer, bool errors, bool start) => Runner(info, writer));
            var factory = new VddkApiFactory(configuration, Mock.Of<ICertificateService>(), clientFactory, runners.Object,
                statusWriters.Object, Mock.Of<IServicesContainer>(s => s.ShutdownCancellationToken == CancellationToken.None));

            // Create returns the interface; the cast holds because this factory makes a
            // VddkApiProxy.
            var api = (VddkApiProxy)factory.Create(CancellationToken.None);
            // The job type "Export" matches the "VMProxy_Export_" names that Runner expects and
            // Dispose cleans up.
            api.ProxyProcessDescription = new VMProxyProcessDescription { Id = Guid.NewGuid(), ProcessJobType = "Export" };
            // Kept so Dispose releases every proxy, even when a test does not.
            _apis.Add(api);
            return api;
        }

        private IProcessRunner Runner(ProcessStartInfo info, IStatusWriter writer)
        {
            // The file started must exist and be a "VMProxy_Export_" copy, not _proxyExe itself.
            Assert.True(File.Exists(info.FileName) && Path.GetFileName(info.FileName).StartsWith("VMProxy_Export_", StringComparison.Ordinal));
            var runner = new Mock<IProcessRunner>();
            // Captured per runner, so ProcessId reports this runner's own process even after
            // others start.
            Process process = null;
            runner.Setup(r => r.Start()).Callback(() =>
            {
                process = Process.Start(new ProcessStartInfo("sleep", "30") { UseShellExecute = false });
                _processes.Add(process);
                // The current value is compared first and lowered afterwards.
                writer.WriteStatus(_runsWithoutPort-- > 0 ? "Listening." : "Listening. Port: 5120");
                if (_signalStart)
                {
                    // Without this signal the proxy waits out its start timeout.
                    EventWaitHandle.OpenExisting(info.Arguments.Split(' ')[0]).Set();
                }
            });
            runner.Setup(r => r.ProcessId).Returns(() => process.Id);
            return runner.Object;
        }
    }
}
