/*
 * Runs Hyper-V export end to end through RemoteHyperVAgent, whose client comes from a
 * CommonClientFactory rooted in a per-instance temp folder. Host paths such as "/vms/d/disk0.vhd"
 * land as real files under "<folder>/hv01", and _clients.HyperVHost holds the host's machines,
 * disks, networks and processor count for the assertions. Agent() builds an agent with mocked
 * process, share and WMI services; each RemoteHyperVWmiVirtualMachine wraps one agent and talks
 * through that client. One test creates, fills, snapshots and removes a whole machine; the other
 * drives VHD reads, writes, metadata, snapshots, deletion and upload directly through the agent.
 * Dispose deletes the whole temp folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Moq;
using Replay.Common.Client;
using Replay.Common.Containers.Implementation.Buffers;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Network;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Product;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Contracts.WmiApi.Services;
using Replay.Common.Implementation.Virtualization;
using Replay.Common.Implementation.Virtualization.HyperV;
using Replay.Common.Implementation.Virtualization.HyperV.HyperVAgent;
using Replay.Common.Implementation.Virtualization.Vhd;
using WCFClientBase;
using Xunit;

namespace Replay.Common.Implementation.Tests.HyperV
{
    /// <summary>
    /// A remote Hyper-V host through the agent's client (the stand-in of the agent and its host).
    /// The agent is made with what RemoteHyperVAgentFactory hands it after its WMI steps on the
    /// host (the TEMP folder made and shared, the agent already running there), which are the
    /// answers given here. Host paths use '/' so that Mono splits them as Windows does.
    /// </summary>
    public sealed class RemoteHyperVAgentTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID gives each instance its own folder, so runs never share host files.
        /// </summary>
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "remote-hyperv-" + Guid.NewGuid().ToString("N"));
        private readonly CommonClientFactory _clients;
        private readonly HyperVExtendedParameters _parameters = new HyperVExtendedParameters();

        public RemoteHyperVAgentTests()
        {
            // Created before any agent is built, since Agent() hands this "share" path to the
            // agent.
            Directory.CreateDirectory(Path.Combine(_folder, "share"));
            // Datastores and the "hv01" host tree live under the temp folder; a host path
            // "/vms/web" becomes "<folder>/hv01/vms/web".
            _clients = new CommonClientFactory(Path.Combine(_folder, "datastores"), Path.Combine(_folder, "hv01"));
        }

        public void Dispose()
        {
            // Recursive, so host files made by the tests go too.
            Directory.Delete(_folder, true);
        }

        private RemoteHyperVAgent Agent()
        {
            // Filled with host and port to give the agent's URL, and also passed to the agent
            // itself.
            const string Template = "http://{0}:{1}/HyperVAgent";
            var client = _clients.Create(new Uri(string.Format(Template, "hv01", 8006)));
            client.UseSpecificCredentials(new System.Net.NetworkCredential("admin", "pw"));
            var runner = new Mock<IRemoteProcessRunner>();
            // Any path resolves to a fixed process id, so the agent counts as already running.
            runner.Setup(r => r.GetProcessIdByPath(It.IsAny<string>())).Returns(4242);
            // The remote folder name ends in the port, 8006, matching the command line's port.
            return new RemoteHyperVAgent(
                client, runner.Object, Mock.Of<IHyperVRemoteLocationShare>(), Mock.Of<IWmiServices>(), _clients, Mock.Of<IHyperVRemoteLocationShareFactory>(),
                "HyperVAgent.exe", Path.Combine(_folder, "HyperVAgent"), Path.Combine(_folder, "share"), @"C:\Temp\AppRecoveryHyperVAgent\8006",
                new HyperVAgentCommandLine { Port = 8006 }, ReleaseVersion.CurrentVersion, "admin", "pw", "hv01", Template, true);
        }

        private static byte[] Pattern(int length, byte seed)
        {
            // Byte i is (i × 7 + seed) truncated to a byte, e.g. seed 1 gives 1, 8, 15, …;
            // different seeds give different contents, so each read shows which write it came
            // from.
            return Enumerable.Range(0, length).Select(i => (byte)(i * 7 + seed)).ToArray();
        }

        private static byte[] Read(IVirtualDisk disk, VirtualDiskTarget target, ulong sectorOffset, int sectors)
        {
            // One buffer of exactly sectors × 512 bytes, matching the 512-byte sector size passed
            // to Read.
            var data = new byte[sectors * 512];
            disk.Read(target, sectorOffset, (ulong)sectors, 512, new AdHocBuffer<byte>(data));
            return data;
        }

        [Fact]
        public void ExportsToAMachineOnTheRemoteHost()
        {
            // The network and processor count are set before Create, which reads them from the
            // host.
            _clients.HyperVHost.VirtualNetworks.Add("LAN");
            _clients.HyperVHost.ProcessorCount = 4;
            var wmiMachines = new Mock<IHyperVWmiVirtualMachineFactory>();
            // Every call builds a new agent and WMI machine on port 8006 for folder "/vms/web",
            // whatever version is passed.
            wmiMachines.Setup(f => f.Create("hv01", "admin", "pw", "/vms/web", 8006, It.IsAny<HyperVExtendedParameters>(), It.IsAny<Version>(), It.IsAny<CancellationToken>()))
                .Returns(() => new RemoteHyperVWmiVirtualMachine(Agent(), "hv01", _parameters, CancellationToken.None));
            var location = (HyperVVirtualMachineLocation)new VirtualMachineLocationFactory().FromHyperVLocation("/vms/web", "web", "hv01", 8006, "admin", "pw", _parameters);
            var parameters = new VirtualMachineParameters
            {
                OperatingSystemFamily = OperatingSystemFamily.WindowsServer2012, ProcessorCount = 2, CoresPerProcessor = 4, RamMegabytes = 2048, AssetTag = "tag",
                NetworkAdapters = new System.Collections.Generic.List<NetworkAdapter> { new NetworkAdapter { ConnectionName = "LAN" } }
            };
            var metadata = new Mock<ICommonMetadata>();
            metadata.SetupGet(m => m.Volumes).Returns(new VolumesCollection { new Volume { IsBoot = true, DiskNumbers = { 0 } } });
            string serialNumber;

            // The real VhdVirtualDiskFactory, so disk files are actually written on the host tree.
            using (IVirtualMachine machine = new HyperVVirtualMachineFactory(wmiMachines.Object, new VhdVirtualDiskFactory()).Create(location, parameters, metadata.Object, null, CancellationToken.None))
            {
                // The host's machine has the settings, processors clamped to the host's four.
                HyperVAgentHostMachine hostMachine = _clients.HyperVHost.Machines.Single();
                // Kept outside the using so the machine can be looked up again after its removal.
                serialNumber = hostMachine.BiosSerialNumber;
                // 2 processors × 4 cores = 8 requested, clamped to the host's 4.
                Assert.Equal(new object[] { "web", (ushort)4, 2048UL, "tag", "LAN" },
                    new object[] { hostMachine.Name, hostMachine.ProcessorCount, hostMachine.RamMegabytes, hostMachine.AssetTag, hostMachine.NetworkAdapters.Single() });

                // 2048 sectors × 512 bytes = 1 MiB per disk; disk0 holds the boot volume and so
                // goes on IDE.
                machine.AddNewDisk("disk0", 2048, 512, null, null);
                machine.AddNewDisk("disk1", 2048, 512, null, null);
                Assert.Equal(new[] { "/vms/web/disk0.vhd:Ide", "/vms/web/disk1.vhd:Scsi" }, hostMachine.Disks.Select(d => d.Path + ":" + d.ControllerType));
                using (IVirtualMachineDisksHandle disks = machine.OpenDisks())
                {
                    // disk0 gets sectors 100–101 and disk1 sector 7, with distinct patterns.
                    disks.GetDisk("disk0").Write(VirtualDiskTarget.Base, 100, 2, 512, new AdHocBuffer<byte>(Pattern(1024, 1)));
                    disks.GetDisk("disk1").Write(VirtualDiskTarget.Base, 7, 1, 512, new AdHocBuffer<byte>(Pattern(512, 2)));
                    // disk0 is read back at once; disk1's data is checked later through its
                    // snapshot.
                    Assert.Equal(Pattern(1024, 1), Read(disks.GetDisk("disk0"), VirtualDiskTarget.Base, 100, 2));
                }

                // The snapshot files take the bases' places on the machine and read through to them.
                machine.TakeSnapshot();
                // Only paths are compared: each snapshot file now sits where its base was
                // attached.
                Assert.Equal(new[] { "/vms/web/disk0-snapshot.vhd", "/vms/web/disk1-snapshot.vhd" }, hostMachine.Disks.Select(d => d.Path));
                Assert.True(File.Exists(Path.Combine(_folder, "hv01", "vms", "web", "disk1-snapshot.vhd")));
                using (IVirtualMachineDisksHandle disks = machine.OpenDisks())
                {
                    // Sector 7 of the snapshot returns what was written to the base before the
                    // snapshot.
                    Assert.Equal(Pattern(512, 2), Read(disks.GetDisk("disk1"), VirtualDiskTarget.Snapshot, 7, 1));
                }

                machine.Remove();
                // Removing leaves the host with no machine and deletes the machine's folder.
                Assert.Empty(_clients.HyperVHost.Machines);
                Assert.False(Directory.Exists(Path.Combine(_folder, "hv01", "vms", "web")));
            }

            // The removed machine is unknown to the agent.
            var error = Assert.Throws<ClientServerErrorException>(() => new RemoteHyperVWmiVirtualMachine(Agent(), "hv01", _parameters, CancellationToken.None).Attach(serialNumber));
            Assert.IsType<InvalidOperationException>(error.InnerException);
        }

        [Fact]
        public void ReadsWritesAndLayersARemoteDisk()
        {
            // The host folder for "/vms/d" is made first, in the host tree.
            Directory.CreateDirectory(Path.Combine(_folder, "hv01", "vms", "d"));
            using (var agent = Agent())
            {
                // 4 MiB at 512 bytes per sector gives the 8192 sectors checked next.
                using (var disk = (IVhdVirtualDisk)agent.CreateVirtualDisk("/vms/d/disk0.vhd", 4 * 1024 * 1024, 512, false, false, CancellationToken.None))
                {
                    Assert.Equal(new object[] { "/vms/d/disk0.vhd", 8192UL, 512UL }, new object[] { disk.BaseFileName, disk.TotalSectorCapacity, disk.SectorSize });

                    // Sectors written from a window of a larger array are read back into that window.
                    var written = new byte[3 * 512];
                    // Only bytes 512–1535 of the 1536-byte array get data; the first and last 512
                    // bytes stay zero.
                    Array.Copy(Pattern(1024, 5), 0, written, 512, 1024);
                    disk.Write(VirtualDiskTarget.Base, 10, 2, 512, new SubsetBuffer<byte>(new AdHocBuffer<byte>(written), 512, 1024, false));
                    var read = new byte[3 * 512];
                    // Reading into the same window of a zeroed array makes the whole arrays equal
                    // only if the data lands in the window and nothing outside it is touched.
                    disk.Read(VirtualDiskTarget.Base, 10, 2, 512, new SubsetBuffer<byte>(new AdHocBuffer<byte>(read), 512, 1024, false));
                    Assert.Equal(written, read);

                    disk.WriteCustomMetadata(VirtualDiskTarget.Base, "volume", "C:");
                    // Sector offset 10 maps to cylinder 0, head 0, sector 11, since CHS sectors
                    // count from 1.
                    Assert.Equal(Tuple.Create((ushort)0, (ushort)0, (ushort)11), disk.TranslateSectorOffsetToChsTuple(10));
                    disk.TakeSnapshot(null, null);
                    // The snapshot file is named after the base, with "-snapshot" before the
                    // extension.
                    Assert.Equal(new object[] { true, "/vms/d/disk0-snapshot.vhd" }, new object[] { disk.HasSnapshot, disk.SnapshotFileName });
                }

                // Reopening the base path finds the snapshot layer made above.
                using (var disk = agent.OpenVirtualDisk("/vms/d/disk0.vhd", CancellationToken.None))
                {
                    // Metadata written on the base is read through the snapshot target.
                    Assert.Equal("C:", disk.ReadCustomMetadata(VirtualDiskTarget.Snapshot, "volume"));
                    Assert.Equal(Pattern(1024, 5), Read(disk, VirtualDiskTarget.Snapshot, 10, 2));
                    // Deleting the base takes the snapshot with it: the snapshot file is gone
                    // next, and reopening the base fails at the end.
                    disk.Delete(VirtualDiskTarget.Base);
                }

                Assert.False(agent.ExistFile("/vms/d/disk0-snapshot.vhd", CancellationToken.None));
                // Free space is asked for the host folder and must be positive.
                Assert.True(agent.GetFreeSpace("/vms/d", CancellationToken.None) > 0);

                // A disk file uploaded in chunks opens on the host.
                string local = Path.Combine(_folder, "up.vhd");
                // A local 4 MiB VHD with sector 3 written; the using closes it before the upload
                // reads it.
                using (var disk = new VhdVirtualDiskFactory().Create(local, 4 * 1024 * 1024, 512, false, false))
                {
                    disk.Write(VirtualDiskTarget.Base, 3, 1, 512, new AdHocBuffer<byte>(Pattern(512, 9)));
                }

                // The upload goes through a WMI machine wrapper reusing the same agent, so it
                // lands in the same host tree.
                new RemoteHyperVWmiVirtualMachine(agent, "hv01", _parameters, CancellationToken.None).UploadVirtualDisk(local, "/vms/d/up.vhd", CancellationToken.None);
                using (var disk = agent.OpenVirtualDisk("/vms/d/up.vhd", CancellationToken.None))
                {
                    Assert.Equal(Pattern(512, 9), Read(disk, VirtualDiskTarget.Base, 3, 1));
                }

                // A disk that is not there fails as the agent answers.
                var error = Assert.Throws<ClientServerErrorException>(() => agent.OpenVirtualDisk("/vms/d/disk0.vhd", CancellationToken.None));
                // The inner exception is the agent's VhdException, carried across the client.
                Assert.IsType<VhdException>(error.InnerException);
            }
        }
    }
}
