/*
 * Drives HyperVVirtualMachineFactory against Moq mocks of the WMI machine, its factory and the VHD
 * disk factory, with metadata whose boot volume lies on disk 0. The constructor makes the WMI mock
 * record each attached disk in _attached as "path:controller". GetVirtualDisks hands back that
 * same list, so the tests can both read what was attached and rewrite it to model what WMI would
 * report next. One test walks a created machine through settings, new disks, a snapshot and
 * clearing it. The other covers moving to the next agent port on a version mismatch, and how
 * Create and Attach differ when a later step fails.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Moq;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Network;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Implementation.Utilities.Exceptions;
using Replay.Common.Implementation.Virtualization;
using Replay.Common.Implementation.Virtualization.HyperV;
using Replay.Common.Implementation.Virtualization.Vhd;
using Xunit;

namespace Replay.Common.Implementation.Tests.HyperV
{
    /// <summary>
    /// A Hyper-V export target over a fake WMI machine and fake VHD disks. Paths use '/' so that
    /// Mono splits them as Windows splits "C:\vms\disk0.vhd".
    /// </summary>
    public class HyperVVirtualMachineTests
    {
        /// <summary>
        /// The machine every matching factory call returns; verifications on it observe each
        /// setting the Hyper-V machine applies.
        /// </summary>
        private readonly Mock<IHyperVWmiVirtualMachine> _wmi = new Mock<IHyperVWmiVirtualMachine>();
        /// <summary>
        /// Supplies _wmi to the machine under test, so its setups decide which host, credentials
        /// and folder the machine may connect with.
        /// </summary>
        private readonly Mock<IHyperVWmiVirtualMachineFactory> _wmiFactory = new Mock<IHyperVWmiVirtualMachineFactory>();
        private readonly Mock<IVhdVirtualDiskFactory> _vhd = new Mock<IVhdVirtualDiskFactory>();
        private readonly Mock<ICommonMetadata> _metadata = new Mock<ICommonMetadata>();
        /// <summary>
        /// Shared by GetVirtualDisks and AttachVirtualDisk, so disks attached by the machine show
        /// up in what it lists next; the tests also edit it by hand between steps.
        /// </summary>
        private readonly List<string> _attached = new List<string>();

        public HyperVVirtualMachineTests()
        {
            // Matches only host "hv01", user "admin", password "pw" and folder "/vms", but any
            // port; the second test adds a narrower setup for port 8006.
            _wmiFactory.Setup(f => f.Create("hv01", "admin", "pw", "/vms", It.IsAny<uint>(), It.IsAny<HyperVExtendedParameters>(), null, It.IsAny<CancellationToken>()))
                .Returns(_wmi.Object);
            _wmi.Setup(v => v.InitializeAndAttach("web", It.IsAny<string>(), "/vms")).Returns(true);
            // The host limit of 4 processors; the requested 2 processors × 4 cores = 8 is clamped
            // down to it.
            _wmi.Setup(v => v.GetMaximumProcessorCount(OperatingSystemFamily.WindowsServer2012)).Returns(4);
            _wmi.Setup(v => v.GetAvailableVirtualNetworks()).Returns(new[] { "LAN", "WAN" });
            // Maps a disk name such as "disk0" to "/vms/disk0.vhd", the path the VHD factory
            // setups below expect.
            _wmi.Setup(v => v.GetDiskPathFromName(It.IsAny<string>())).Returns((string name) => "/vms/" + name + ".vhd");
            _wmi.Setup(v => v.GetVirtualDisks(It.IsAny<bool>())).Returns(_attached);
            _wmi.Setup(v => v.AttachVirtualDisk(It.IsAny<string>(), It.IsAny<VirtualMachineStorageController>()))
                .Callback((string path, VirtualMachineStorageController controller) => _attached.Add(path + ":" + controller));
            _metadata.SetupGet(m => m.OSVersion).Returns(OperatingSystemFamily.WindowsServer2012);
            // The only boot volume lies on disk number 0; this decides which new disk goes on the
            // IDE controller.
            _metadata.SetupGet(m => m.Volumes).Returns(new VolumesCollection { new Volume { IsBoot = true, DiskNumbers = { 0 } } });
        }

        private static HyperVVirtualMachineLocation Location()
        {
            // The cast holds because a Hyper-V location is asked for; port 8006 is the one the
            // second test retries from.
            return (HyperVVirtualMachineLocation)new VirtualMachineLocationFactory().FromHyperVLocation("/vms", "web", "hv01", 8006, "admin", "pw", new HyperVExtendedParameters());
        }

        private static VirtualMachineParameters Parameters()
        {
            // "lan" differs from the host network "LAN" only by case, and the last entry is null;
            // the test expects a "LAN" adapter, a blank-named one and no "lan" one.
            return new VirtualMachineParameters
            {
                OperatingSystemFamily = OperatingSystemFamily.WindowsServer2012, ProcessorCount = 2, CoresPerProcessor = 4, RamMegabytes = 2048, AssetTag = "tag",
                NetworkAdapters = new List<NetworkAdapter> { new NetworkAdapter { ConnectionName = "LAN" }, new NetworkAdapter { ConnectionName = "lan" }, null }
            };
        }

        [Fact]
        public void CreatesTheMachineAddsDisksAndLayersSnapshots()
        {
            var factory = new HyperVVirtualMachineFactory(_wmiFactory.Object, _vhd.Object);
            // The using block disposes the machine, which the final check ties to disposing the
            // WMI machine.
            using (IVirtualMachine machine = factory.Create(Location(), Parameters(), _metadata.Object, null, CancellationToken.None))
            {
                // A local machine: the connection check asks its WMI machine.
                machine.VerifyConnect();
                _wmi.Verify(v => v.GetSnapshotsCount());

                // 2 x 4 cores clamped to the host's 4; only exact network names get an adapter.
                _wmi.Verify(v => v.SetProcessorCount(4));
                _wmi.Verify(v => v.SetRamMegabytes(2048));
                _wmi.Verify(v => v.SetAssetTag("tag"));
                _wmi.Verify(v => v.InsertIntegrationServices());
                _wmi.Verify(v => v.AddNetworkAdapter("LAN"));
                _wmi.Verify(v => v.AddNetworkAdapter(" "));
                _wmi.Verify(v => v.AddNetworkAdapter("lan"), Times.Never());

                // Each pass makes a fresh disk mock whose BaseFileName is the path
                // GetDiskPathFromName gives for the name.
                foreach (var name in new[] { "disk0", "disk1" })
                {
                    var created = new Mock<IVirtualDisk>();
                    created.SetupGet(d => d.BaseFileName).Returns("/vms/" + name + ".vhd");
                    // Capacity is sectors × sector size: 2048 × 512 = 1,048,576 bytes; the fourth
                    // argument is true only for disk0, the disk holding the boot volume.
                    _vhd.Setup(f => f.Create("/vms/" + name + ".vhd", 2048UL * 512, 512, name == "disk0", false, false)).Returns(created.Object);
                    machine.AddNewDisk(name, 2048, 512, null);
                }

                // The disk with the boot volume goes on IDE, the other on SCSI.
                Assert.Equal(new[] { "/vms/disk0.vhd:Ide", "/vms/disk1.vhd:Scsi" }, _attached);
                // DiskNames keeps the order in which disks were added.
                Assert.Equal(new[] { "disk0", "disk1" }, machine.DiskNames);

                // Rewrites the list to what WMI reports before the snapshot: only disk0's bare
                // path, so TakeSnapshot opens just the one disk that has an Open setup.
                _attached.RemoveAt(1);
                _attached[0] = "/vms/disk0.vhd";
                var opened = new Mock<IVirtualDisk>();
                opened.SetupGet(d => d.BaseFileName).Returns("/vms/disk0.vhd");
                opened.SetupGet(d => d.SnapshotFileName).Returns("/vms/disk0-snapshot.vhd");
                _vhd.Setup(f => f.Open("/vms/disk0.vhd", true)).Returns(opened.Object);
                machine.TakeSnapshot();

                // The base is detached, the snapshot made over it and attached in its place.
                _wmi.Verify(v => v.DetachVirtualDisk("/vms/disk0.vhd", true));
                opened.Verify(d => d.TakeSnapshot(null, null));
                // The detached base path stays because the mock's DetachVirtualDisk records
                // nothing; the snapshot file goes on IDE like the base it covers.
                Assert.Equal(new[] { "/vms/disk0.vhd", "/vms/disk0-snapshot.vhd:Ide" }, _attached);

                // Clearing takes the snapshot layer away and puts the base back.
                _attached.Clear();
                _attached.Add("/vms/disk0-snapshot.vhd");
                // HasSnapshot true is what makes ClearSnapshot act on this disk.
                opened.SetupGet(d => d.HasSnapshot).Returns(true);
                machine.ClearSnapshot();
                _wmi.Verify(v => v.DetachVirtualDisk("/vms/disk0-snapshot.vhd", true));
                opened.Verify(d => d.Delete(VirtualDiskTarget.Snapshot));
                // Index 1 because the detached snapshot path stays at index 0.
                Assert.Equal("/vms/disk0.vhd:Ide", _attached[1]);
            }

            // Leaving the using block disposed the machine, and with it the WMI machine.
            _wmi.Verify(v => v.Dispose());
        }

        [Fact]
        public void RetriesTheNextAgentPortAndUndoesAFailedCreate()
        {
            // The agent on 8006 is another version: the next port is tried.
            var other = new Mock<IHyperVWmiVirtualMachine>();
            // This machine's attach fails with the agent-version exception, the case that moves
            // the factory on to another port.
            other.Setup(v => v.InitializeAndAttach("web", It.IsAny<string>(), "/vms")).Throws(new InvalidHyperVAgentVersionException());
            // Moq prefers the later setup, so only port 8006 yields the failing machine; other
            // ports still get _wmi.
            _wmiFactory.Setup(f => f.Create("hv01", "admin", "pw", "/vms", 8006u, It.IsAny<HyperVExtendedParameters>(), null, It.IsAny<CancellationToken>()))
                .Returns(other.Object);
            var factory = new HyperVVirtualMachineFactory(_wmiFactory.Object, _vhd.Object);
            using (factory.Attach(Location(), Parameters(), _metadata.Object, null, CancellationToken.None))
            {
                // The retry goes to port 8006 + 1 = 8007.
                _wmiFactory.Verify(f => f.Create("hv01", "admin", "pw", "/vms", 8007u, It.IsAny<HyperVExtendedParameters>(), null, It.IsAny<CancellationToken>()));
            }

            // A failure after the machine was made deletes it on Create, only releases it on Attach.
            _wmi.Setup(v => v.SetRamMegabytes(It.IsAny<ulong>())).Throws(new InvalidOperationException("ram"));
            var location = Location();
            // Starting at 8007 skips the failing 8006 machine, so the failure comes from the RAM
            // step.
            location.Port = 8007;
            Assert.Throws<InvalidOperationException>(() => factory.Create(location, Parameters(), _metadata.Object, null, CancellationToken.None));
            // Create deletes the half-built machine with Delete(true) and still lets the exception
            // through.
            _wmi.Verify(v => v.Delete(true), Times.Once());
            Assert.Throws<InvalidOperationException>(() => factory.Attach(location, Parameters(), _metadata.Object, null, CancellationToken.None));
            // Still exactly once: Attach made no further Delete call.
            _wmi.Verify(v => v.Delete(true), Times.Once());
        }
    }
}
