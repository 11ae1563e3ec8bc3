/*
 * Checks VirtualBoxVirtualMachineFactory and the machines it returns against a mocked
 * IVirtualBoxClient, verifying the exact client calls rather than any real machine state. The
 * constructor sets up the ordinary path. The client factory returns the shared mock for the
 * location's credentials, VirtualBox is installed, and the machine is powered off and found at
 * Folder with uuid-1 and name web. CreateDisk hands back a mocked disk for the requested path.
 * Each test then overrides single setups to reach the refusal, controller or snapshot branches;
 * Moq uses the latest matching setup, so a later Setup replaces an earlier one for the same
 * arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Moq;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Storage;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Implementation.Virtualization;
using Replay.Common.Implementation.Virtualization.Configuring;
using Replay.Common.Implementation.Virtualization.VirtualBox;
using Replay.Common.SSHClient;
using Xunit;

namespace Replay.Common.Implementation.Tests.VirtualBox
{
    public class VirtualBoxTargetTests
    {
        /// <summary>
        /// The trailing slash lets disk paths be built by concatenation, as in Folder +
        /// "disk0.vhd"; client paths use forward slashes while the location uses backslashes.
        /// </summary>
        private const string Folder = "C:/VMs/web/";
        private readonly Mock<IVirtualBoxClient> _client = new Mock<IVirtualBoxClient>();
        private readonly Mock<IVirtualBoxClientFactory> _clients = new Mock<IVirtualBoxClientFactory>();
        /// <summary>
        /// The user and pw given here are the pair the constructor sets up for
        /// CreateImpersonatedWindowsLocal.
        /// </summary>
        private readonly VirtualBoxVirtualMachineLocation _location =
            (VirtualBoxVirtualMachineLocation)new VirtualMachineLocationFactory().FromVirtualBoxLocation(@"C:\VMs", "web", "uuid-1", "user", "pw");

        public VirtualBoxTargetTests()
        {
            // Only this credential pair is set up; the remote Windows case below adds its own
            // pair.
            _clients.Setup(f => f.CreateImpersonatedWindowsLocal("user", "pw")).Returns(_client.Object);
            _client.Setup(c => c.IsVirtualBoxInstalled()).Returns(true);
            _client.Setup(c => c.IsVirtualMachinePoweredOff(It.IsAny<VirtualBoxVirtualMachineLocation>())).Returns(true);
            // Every name and parent resolves to Folder, so all existence, id and name lookups at a
            // path hit the setups below.
            _client.Setup(c => c.GetFullVirtualMachinePath(It.IsAny<string>(), It.IsAny<string>())).Returns(Folder);
            _client.Setup(c => c.VirtualMachineExistsAtPath(Folder)).Returns(true);
            _client.Setup(c => c.GetVirtualMachineIdAtPath(Folder)).Returns("uuid-1");
            _client.Setup(c => c.GetVirtualMachineNameAtPath(Folder)).Returns("web");
            // Each created disk is a new mock with no snapshot whose BaseFileName is the requested
            // path.
            _client.Setup(c => c.CreateDisk(It.IsAny<string>(), It.IsAny<ulong>(), It.IsAny<uint>(), It.IsAny<bool>()))
                .Returns((string path, ulong size, uint sector, bool boot) => Disk(path, false).Object);
        }

        /// <summary>
        /// Derives the snapshot name by putting -snapshot before .vhd: C:/VMs/web/disk0.vhd gives
        /// C:/VMs/web/disk0-snapshot.vhd, the name the snapshot test verifies.
        /// </summary>
        private static Mock<IVirtualDisk> Disk(string path, bool hasSnapshot)
        {
            var disk = new Mock<IVirtualDisk>();
            disk.SetupGet(d => d.BaseFileName).Returns(path);
            disk.SetupGet(d => d.SnapshotFileName).Returns(path.Replace(".vhd", "-snapshot.vhd"));
            disk.SetupGet(d => d.HasSnapshot).Returns(hasSnapshot);
            return disk;
        }

        // The guest's boot (and system) volume is on disk 0.
        private static ICommonMetadata Guest(OperatingSystemFamily os, ProcessorArchitecture architecture = ProcessorArchitecture.x64)
        {
            var metadata = new Mock<ICommonMetadata>();
            metadata.SetupGet(m => m.OSVersion).Returns(os);
            metadata.SetupGet(m => m.OSArchitecture).Returns(architecture);
            metadata.SetupGet(m => m.BiosType).Returns(BiosType.Bios);
            // One volume that is both boot and system, on disk 0, which is MBR-partitioned; the
            // metadata also reports BIOS firmware.
            var boot = new Volume { IsBoot = true, IsSystem = true };
            boot.DiskNumbers.Add(0);
            metadata.SetupGet(m => m.Volumes).Returns(new VolumesCollection { boot });
            metadata.SetupGet(m => m.Disks).Returns(new DiskCollection { new Disk { DiskNumber = 0, PartitionStyle = PartitionStyle.Mbr } });
            return metadata.Object;
        }

        private static VirtualMachineParameters Parameters(OperatingSystemFamily os, BiosType bios = BiosType.Bios)
        {
            // 4096 MB, 2 processors of 4 cores and 2 adapters; only the OS and the firmware vary
            // between tests.
            return new VirtualMachineParameters
            {
                RamMegabytes = 4096, ProcessorCount = 2, CoresPerProcessor = 4, EthernetAdapterCount = 2, SystemBiosType = bios, OperatingSystemFamily = os
            };
        }

        private VirtualBoxVirtualMachineFactory Factory()
        {
            var configuration = new Mock<IExportConfigurationService>();
            configuration.Setup(c => c.ReadConfiguration()).Returns(new CommonExportConfiguration());
            return new VirtualBoxVirtualMachineFactory(_clients.Object, configuration.Object);
        }

        private IVirtualMachine Attach(OperatingSystemFamily os)
        {
            // Attaches with default parameters for os and a BIOS guest whose boot volume is on
            // disk 0.
            return Factory().Attach(_location, Parameters(os), Guest(os));
        }

        [Fact]
        public void CreatesTheMachineWithGuestTypeFirmwareAdapterModelAndEveryCore()
        {
            IVirtualMachine vm = Factory().Create(_location, Parameters(OperatingSystemFamily.Ubuntu2004, BiosType.Uefi), Guest(OperatingSystemFamily.Ubuntu2004));

            Assert.Equal("web", vm.Name);
            _clients.Verify(f => f.CreateImpersonatedWindowsLocal("user", "pw"));
            // Ubuntu2004 maps to guest type Ubuntu_64, and the machine is created in the
            // location's parent folder under the location's uuid.
            _client.Verify(c => c.CreateVirtualMachine("web", @"C:\VMs", "Ubuntu_64", "uuid-1"));
            // The arguments are firmware efi from BiosType.Uefi, 4096 MB, 8 CPUs from 2 × 4, 2
            // adapters, and AdapterAm79C973 for this guest.
            _client.Verify(c => c.ModifyVirtualMachine("web", "uuid-1", "efi", 4096, 8, 2, NetworkAdapterType.AdapterAm79C973));
            // 2 processors of 4 cores are 8 virtual CPUs, also when the settings are set again.
            _client.Verify(c => c.SetProcessorsCount("uuid-1", 8));
            // The raw ProcessorCount of 2 is never sent.
            _client.Verify(c => c.SetProcessorsCount("uuid-1", 2), Times.Never);
            _client.Verify(c => c.SetVideoMemoryMegabytes("uuid-1", 64));
            // No IOAPIC call for this guest, unlike the 32-bit Windows 2008 R2 case below.
            _client.Verify(c => c.SetIOAPICExtendedFeature(It.IsAny<string>(), It.IsAny<bool>()), Times.Never);

            // Each Create builds a new factory over the same mocks, so verified calls accumulate
            // across the three creations.
            Factory().Create(_location, Parameters(OperatingSystemFamily.CentOS7), Guest(OperatingSystemFamily.CentOS7));
            // CentOS 7 with BIOS gets firmware bios and the AdapterAm79C970A model.
            _client.Verify(c => c.ModifyVirtualMachine("web", "uuid-1", "bios", 4096, 8, 2, NetworkAdapterType.AdapterAm79C970A));
            // An x86 Windows Server 2008 R2 guest gets guest type Windows2008 and has the IOAPIC
            // feature switched on.
            Factory().Create(_location, Parameters(OperatingSystemFamily.WindowsServer2008R2), Guest(OperatingSystemFamily.WindowsServer2008R2, ProcessorArchitecture.x86));
            _client.Verify(c => c.CreateVirtualMachine("web", @"C:\VMs", "Windows2008", "uuid-1"));
            _client.Verify(c => c.SetIOAPICExtendedFeature("uuid-1", true));
        }

        [Fact]
        public void AttachRefusesMissingOrRunningMachinesAndFollowsTheUuidOnDisk()
        {
            // The first refusal is that VirtualBox is not installed, reported with this exact
            // message.
            _client.Setup(c => c.IsVirtualBoxInstalled()).Returns(false);
            Assert.Equal("VirtualBox is not installed.", Assert.Throws<VirtualBoxException>(() => Attach(OperatingSystemFamily.Windows10)).Message);
            _client.Setup(c => c.IsVirtualBoxInstalled()).Returns(true);

            // The second refusal is a running machine; only the exact _location is set up as not
            // powered off, so the factory must pass it through unchanged.
            _client.Setup(c => c.IsVirtualMachinePoweredOff(_location)).Returns(false);
            Assert.Throws<VirtualMachineIsOnlineException>(() => Attach(OperatingSystemFamily.Windows10));
            // Both refused attaches dispose the client they obtained.
            _client.Verify(c => c.Dispose(), Times.Exactly(2));

            // Registered, but its files are gone: the registration is dropped and the attach fails.
            _client.Setup(c => c.VirtualMachineExistsAtPath(Folder)).Returns(false);
            // The machine is registered under its uuid but absent at its path, so
            // DeleteVirtualMachine must run before Attach throws.
            _client.Setup(c => c.VirtualMachineExists("uuid-1")).Returns(true);
            _client.Setup(c => c.GetVirtualMachineNameById("uuid-1")).Returns("web");
            Assert.Throws<InvalidOperationException>(() => Attach(OperatingSystemFamily.Windows10));
            _client.Verify(c => c.DeleteVirtualMachine("uuid-1"));

            // On a remote Linux host, the client factory is matched on host, port 22 and user root
            // taken from this location.
            var linux = new VirtualBoxRemoteLinuxVirtualMachineLocation("/vms", "web", "host", "root", "pw", "uuid-1", 22, 30);
            _clients.Setup(f => f.CreateLinuxRemote(It.Is<SshSessionParameters>(p => p.Host == "host" && p.Port == 22 && p.UserName == "root")))
                .Returns(_client.Object);
            _client.Setup(c => c.VirtualMachineExistsAtPath(Folder)).Returns(true);
            // The machine found on disk now reports uuid-2 and name web-old, unlike the location.
            _client.Setup(c => c.GetVirtualMachineIdAtPath(Folder)).Returns("uuid-2");
            _client.Setup(c => c.GetVirtualMachineNameAtPath(Folder)).Returns("web-old");
            Factory().Attach(linux, Parameters(OperatingSystemFamily.Ubuntu2204), Guest(OperatingSystemFamily.Ubuntu2204));
            // Attach writes the uuid found on disk back into the location, renames that machine to
            // the location's name and sets its memory, all by uuid-2.
            Assert.Equal("uuid-2", linux.Uuid);
            _client.Verify(c => c.RenameVirtualMachine("uuid-2", linux));
            _client.Verify(c => c.SetMemoryMegabytes("uuid-2", 4096));

            // A remote Windows host's VirtualBox runs as the account given with the share.
            var remote = (VirtualBoxVirtualMachineLocation)new VirtualMachineLocationFactory().FromVirtualBoxRemoteWindowsVirtualMachineLocation(
                @"\\host\VMs", "web", "share", "pw", "uuid-1", "account", "pw2");
            // The client is created with the account and pw2 given with the share, not with the
            // share user; without this setup there is no client for that pair.
            _clients.Setup(f => f.CreateImpersonatedWindowsLocal("account", "pw2")).Returns(_client.Object);
            Factory().Attach(remote, Parameters(OperatingSystemFamily.Windows10), Guest(OperatingSystemFamily.Windows10));
        }

        [Fact]
        public void PutsEachNewDiskOnTheControllerTheGuestNeeds()
        {
            // A WindowsServer2012R2 guest, and both disks ask for SATA.
            IVirtualMachine vm = Attach(OperatingSystemFamily.WindowsServer2012R2);
            vm.AddNewDisk("disk0", 2048, 512, null, null, StorageBusType.Sata);
            vm.AddNewDisk("disk1", 2048, 512, null, null, StorageBusType.Sata);
            // The requested 2048 reaches CreateDisk as 1048576, which equals 2048 × 512, under the
            // path Folder + name + .vhd.
            _client.Verify(c => c.CreateDisk(Folder + "disk0.vhd", 1024 * 1024, 512, true));
            // Despite the SATA request, this guest's disk0 goes on IDE and disk1 on the LSI
            // controller.
            _client.Verify(c => c.AttachVirtualDisk("uuid-1", Folder + "disk0.vhd", VirtualMachineStorageController.Ide, OperatingSystemFamily.WindowsServer2012R2, true));
            _client.Verify(c => c.AttachVirtualDisk("uuid-1", Folder + "disk1.vhd", VirtualMachineStorageController.Lsi, OperatingSystemFamily.WindowsServer2012R2, true));

            // A controller whose every port is taken is passed over.
            _client.Setup(c => c.GetControllerInfo("uuid-1", VirtualMachineStorageController.Sata)).Returns("\"SATA-0-0\"=\"C:/VMs/web/disk0.vhd\"\n");
            Attach(OperatingSystemFamily.WindowsXP).AddNewDisk("disk1", 2048, 512, null, null, StorageBusType.Sata);
            _client.Verify(c => c.AttachVirtualDisk("uuid-1", Folder + "disk1.vhd", VirtualMachineStorageController.LsiSas, OperatingSystemFamily.WindowsXP, true));

            // Here SATA-0-0 reads none, and the OpenSUSE guest's disk0 is still verified on Lsi.
            _client.Setup(c => c.GetControllerInfo("uuid-1", VirtualMachineStorageController.Sata)).Returns("\"SATA-0-0\"=\"none\"\n");
            Attach(OperatingSystemFamily.OpenSUSE150).AddNewDisk("disk0", 2048, 512, null, null, StorageBusType.Sata);
            _client.Verify(c => c.AttachVirtualDisk("uuid-1", Folder + "disk0.vhd", VirtualMachineStorageController.Lsi, OperatingSystemFamily.OpenSUSE150, true));
        }

        [Fact]
        public void SnapshotsLayerEachDiskOnItsControllerAndClearBackToTheBase()
        {
            var disks = new Dictionary<string, Mock<IVirtualDisk>> { { "disk0", Disk(Folder + "disk0.vhd", false) }, { "disk1", Disk(Folder + "disk1.vhd", false) } };
            var attached = new List<string> { Folder + "disk0.vhd", Folder + "disk1.vhd" };
            // The lambda returns a fresh copy of attached on each call, so later edits to the list
            // change what the machine sees.
            _client.Setup(c => c.GetAttachedDisks("uuid-1")).Returns(() => attached.ToList());
            // Disks are looked up by the five characters after Folder, so
            // C:/VMs/web/disk0-snapshot.vhd also resolves to disk0's mock; the dictionary is read
            // at call time.
            _client.Setup(c => c.OpenDisk(It.IsAny<string>())).Returns((string path) => disks[path.Substring(Folder.Length, 5)].Object);
            // Controller types are looked up by disk name, without folder or extension.
            _client.Setup(c => c.GetDiskControllerType("uuid-1", "disk0")).Returns(VirtualMachineStorageController.Ide);
            _client.Setup(c => c.GetDiskControllerType("uuid-1", "disk1")).Returns(VirtualMachineStorageController.Sata);
            IVirtualMachine vm = Attach(OperatingSystemFamily.WindowsServer2008R2);

            // Each disk takes its snapshot and is detached, and its -snapshot file is attached on
            // the controller its base used: IDE for disk0, SATA for disk1.
            vm.TakeSnapshot();
            disks["disk1"].Verify(d => d.TakeSnapshot(null, null));
            _client.Verify(c => c.DetachVirtualDisk("uuid-1", "disk1"));
            _client.Verify(c => c.AttachVirtualDisk("uuid-1", Folder + "disk0-snapshot.vhd", VirtualMachineStorageController.Ide, OperatingSystemFamily.WindowsServer2008R2, true));
            _client.Verify(c => c.AttachVirtualDisk("uuid-1", Folder + "disk1-snapshot.vhd", VirtualMachineStorageController.Sata, OperatingSystemFamily.WindowsServer2008R2, true));

            // Only disk0 runs on its snapshot now: it goes back to its base on the same bus.
            attached[0] = Folder + "disk0-snapshot.vhd";
            // disk0's entry becomes a mock that reports HasSnapshot, and OpenDisk returns it from
            // now on.
            disks["disk0"] = Disk(Folder + "disk0.vhd", true);
            _client.Setup(c => c.GetDiskControllerType("uuid-1", "disk0-snapshot")).Returns(VirtualMachineStorageController.Ide);
            Assert.True(((VirtualBoxVirtualMachine)vm).HasSnapshotDisk);
            // Clearing the invocations limits the Never check below to the ClearSnapshot call,
            // leaving out the DetachVirtualDisk made by TakeSnapshot.
            _client.Invocations.Clear();
            vm.ClearSnapshot();
            // Clearing detaches disk0's snapshot, removes the snapshot medium from the registry,
            // calls Delete(Base) on the opened disk and reattaches disk0.vhd on IDE; disk1 is not
            // detached.
            _client.Verify(c => c.DetachVirtualDisk("uuid-1", "disk0-snapshot"));
            _client.Verify(c => c.RemoveMediumFromRegistry(Folder + "disk0-snapshot.vhd", false));
            disks["disk0"].Verify(d => d.Delete(VirtualDiskTarget.Base));
            _client.Verify(c => c.AttachVirtualDisk("uuid-1", Folder + "disk0.vhd", VirtualMachineStorageController.Ide, OperatingSystemFamily.WindowsServer2008R2, true));
            _client.Verify(c => c.DetachVirtualDisk("uuid-1", "disk1"), Times.Never);

            using (vm.OpenDisks())
            {
                // The two opened disks are keyed 0 and 1.
                Assert.Equal(new uint[] { 0, 1 }, ((VirtualBoxVirtualMachine)vm).Disks.Keys.OrderBy(k => k));
            }

            // With a snapshot count of 1 reported by the client, ClearSnapshot throws
            // InvalidOperationException.
            _client.Setup(c => c.GetSnapshotCount("uuid-1")).Returns(1);
            Assert.Throws<InvalidOperationException>(() => vm.ClearSnapshot(CancellationToken.None));
        }
    }
}
