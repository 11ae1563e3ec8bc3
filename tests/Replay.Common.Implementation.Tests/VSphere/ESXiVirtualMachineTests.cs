using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Moq;
using Replay.Common.Client;
using Replay.Common.Containers.Implementation.Buffers;
using Replay.Common.Contracts.Export;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Utilities.ProcessRunner;
using Replay.Common.Contracts.Utilities.StatusWriter;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Virtualization.VddkApi;
using Replay.Common.Contracts.Virtualization.VSphereApi;
using Replay.Common.Contracts.Win32Api;
using Replay.Common.Implementation.Utilities.StatusWriter;
using Replay.Common.Implementation.Virtualization;
using Replay.Common.Implementation.Virtualization.ESXi;
using Replay.Common.Implementation.Virtualization.VddkApi;
using Replay.Common.Implementation.Virtualization.Vmdk;
using Replay.ServiceHost.Contracts.Certificates;
using Replay.ServiceHost.Contracts.Services;
using Replay.ServiceHost.Implementation.Configuration;
using Xunit;

namespace Replay.Common.Implementation.Tests.VSphere
{
    /// <summary>
    /// The ESXi export target over the vSphere stand-in and the disk library stand-in, which keep the
    /// datastores' files in one folder.
    /// </summary>
    [Collection("VMwareProxy.Service.exe")]
    public sealed class ESXiVirtualMachineTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        private readonly string _proxyExe = Path.Combine(Path.GetDirectoryName(typeof(VddkApiProxy).Assembly.Location), "VMwareProxy.Service.exe");
        private readonly List<Process> _processes = new List<Process>();

        public ESXiVirtualMachineTests()
        {
            Directory.CreateDirectory(_folder);
            File.WriteAllText(_proxyExe, "stand-in");
            File.WriteAllText(_proxyExe + ".config", "<configuration/>");
        }

        public void Dispose()
        {
            _processes.Where(p => !p.HasExited).ToList().ForEach(p => p.Kill());
            File.Delete(_proxyExe);
            File.Delete(_proxyExe + ".config");
            Directory.Delete(_folder, true);
        }

        [Fact]
        public void ExportsIntoANewVirtualMachineOnTheHost()
        {
            using (var lab = new VSphereLab())
            using (ESXiVirtualMachine vm = CreateWithOneDisk(lab))
            {
                Assert.Equal(1024u, vm.Parameters.RamMegabytes);
                string diskName = vm.DiskNames.Single();
                var data = new byte[512];
                data[7] = 0x5A;
                using (IVirtualMachineDisksHandle handle = vm.OpenDisks())
                {
                    handle.GetDisk(diskName).Write(VirtualDiskTarget.Data, 3, 1, 512, new AdHocBuffer<byte>(data));
                    Assert.Throws<InvalidOperationException>(() => vm.OpenDisks());
                }

                var read = new AdHocBuffer<byte>(new byte[512]);
                using (IVirtualMachineDisksHandle handle = vm.OpenDisksInReadOnly())
                {
                    handle.GetDisk(diskName).Read(VirtualDiskTarget.Data, 3, 1, 512, read);
                }

                Assert.Equal(data, read.Block);
                Assert.Throws<ArgumentException>(() => vm.AddNewDisk(diskName, 2048, 512, null, null));
            }
        }

        [Fact]
        public void TakesASnapshotWritesToItAndClearsIt()
        {
            using (var lab = new VSphereLab())
            using (ESXiVirtualMachine vm = CreateWithOneDisk(lab))
            {
                string diskName = vm.DiskNames.Single();
                vm.TakeSnapshot();

                Assert.True(vm.HasSnapshotDisk);
                Assert.True(lab.Inventory.Files.ContainsKey("[ds1] web01/disk0-000001.vmdk"));
                var read = new AdHocBuffer<byte>(new byte[512]);
                using (IVirtualMachineDisksHandle handle = vm.OpenDisks())
                {
                    // The snapshot layer (the delta disk) is a new image of its own.
                    var disk = (VmdkVirtualDisk)handle.GetDisk(diskName);
                    Assert.Equal("[ds1] web01/disk0-000001.vmdk", disk.SnapshotFileName);
                    Assert.NotEqual(Guid.Empty, disk.ImageUuid);
                    disk.Write(VirtualDiskTarget.Snapshot, 3, 1, 512, new AdHocBuffer<byte>(Enumerable.Repeat((byte)0x5A, 512).ToArray()));
                    disk.Read(VirtualDiskTarget.Base, 3, 1, 512, read);
                    Assert.Equal(new byte[512], read.Block);
                    disk.Read(VirtualDiskTarget.Snapshot, 3, 1, 512, read);
                }

                Assert.Equal(0x5A, read.Block[511]);
                // Clearing reverts the machine to the snapshot and removes it: what was written since is gone.
                vm.ClearSnapshot(CancellationToken.None);

                Assert.False(vm.HasSnapshotDisk);
                Assert.False(lab.Inventory.Files.ContainsKey("[ds1] web01/disk0-000001.vmdk"));
                using (IVirtualMachineDisksHandle handle = vm.OpenDisksInReadOnly())
                {
                    handle.GetDisk(diskName).Read(VirtualDiskTarget.Data, 3, 1, 512, read);
                }

                Assert.Equal(new byte[512], read.Block);
            }
        }

        /// <summary>A new VM "web01" on the lab's host through the factory, with one disk, disk0.</summary>
        private ESXiVirtualMachine CreateWithOneDisk(VSphereLab lab)
        {
            var server = lab.Connect();
            var cache = new Mock<IEsxServerCacheService>();
            cache.Setup(c => c.GetEsxServer("localhost", lab.Port, "root", "password")).Returns(server);
            var factory = new VirtualMachineFactory(new VmdkVirtualDiskFactory(Mock.Of<IWin32>()), cache.Object, null, null, null, null, null, null, null, VddkApis(lab.Inventory.Files.Folder));
            var location = (VmwareEsxVirtualMachineLocation)new VirtualMachineLocationFactory().FromEsxLocation("localhost", lab.Port, "root", "password",
                lab.Datastore.Value, lab.Pool.Value, lab.ComputeResource.Value, lab.Datacenter.Value, "web01");
            location.ProxyProcessDescription = new VMProxyProcessDescription { Id = Guid.NewGuid(), ProcessJobType = "Export" };
            var parameters = new VirtualMachineParameters { RamMegabytes = 1022, ProcessorCount = 1, CoresPerProcessor = 1, OperatingSystemFamily = OperatingSystemFamily.WindowsServer2016 };
            parameters.DisksToStorageControllerMapping[Contracts.Metadata.Storage.StorageBusType.Scsi] = new uint[] { 0 };

            var vm = (ESXiVirtualMachine)factory.Create(location, parameters, Mock.Of<ICommonMetadata>(), null, CancellationToken.None);
            var disk = Mock.Of<IVirtualDiskExportInfo>(d => d.DiskNumber == 0 && d.CapacityInBytes == 1UL << 20 && d.BytesToExport == 1UL << 20);
            vm.VerifyVirtualDisksExportInfo(new[] { disk });
            vm.AddNewDisk("disk0", 2048, 512, null, null);
            return vm;
        }

        private IVddkApiFactory VddkApis(string datastoresFolder)
        {
            var configuration = new ConfigurationService(Path.Combine(_folder, "settings"));
            configuration.WriteSingleSetting("VMProxy", new VMwareProxyServiceConfiguration
            {
                StartTimeout = TimeSpan.FromSeconds(10), StopTimeout = TimeSpan.FromSeconds(0.3), HostAddress = "127.0.0.1"
            });
            var statusWriters = new Mock<IStatusWriterFactory>();
            statusWriters.Setup(f => f.Create(It.IsAny<System.Text.StringBuilder>(), It.IsAny<System.Text.StringBuilder>()))
                .Returns((System.Text.StringBuilder output, System.Text.StringBuilder error) => new StatusWriterString(output, error));
            var runners = new Mock<IProcessRunnerFactory>();
            runners.Setup(f => f.Create(It.IsAny<ProcessStartInfo>(), It.IsAny<IStatusWriter>(), false))
                .Returns((ProcessStartInfo info, IStatusWriter writer, bool errors) =>
                {
                    var runner = new Mock<IProcessRunner>();
                    runner.Setup(r => r.Start()).Callback(() =>
                    {
                        _processes.Add(Process.Start(new ProcessStartInfo("sleep", "30") { UseShellExecute = false }));
                        writer.WriteStatus("Listening. Port: 5120");
                        EventWaitHandle.OpenExisting(info.Arguments.Split(' ')[0]).Set();
                    });
                    runner.Setup(r => r.ProcessId).Returns(() => _processes.Last().Id);
                    return runner.Object;
                });
            return new VddkApiFactory(configuration, Mock.Of<ICertificateService>(), new CommonClientFactory(datastoresFolder), runners.Object,
                statusWriters.Object, Mock.Of<IServicesContainer>(s => s.ShutdownCancellationToken == CancellationToken.None));
        }
    }
}
