using System;
using System.IO;
using System.Linq;
using System.Threading;
using Moq;
using Replay.Common.Containers.Implementation.Buffers;
using Replay.Common.Contracts.Export;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Virtualization.VSphereApi;
using Replay.Common.Contracts.Win32Api;
using Replay.Common.Implementation.Tests.Vddk;
using Replay.Common.Implementation.Virtualization;
using Replay.Common.Implementation.Virtualization.ESXi;
using Replay.Common.Implementation.Virtualization.Vmdk;
using Xunit;

namespace Replay.Common.Implementation.Tests.VSphere
{
    /// <summary>
    /// The ESXi export target over the vSphere stand-in and the disk library stand-in (disks as files
    /// under a temp folder; the test lays down the file of each disk the vSphere stand-in creates).
    /// </summary>
    [Collection("VMwareProxy.Service.exe")]
    public sealed class ESXiVirtualMachineTests : IDisposable
    {
        private readonly VddkProxyLab _proxy = new VddkProxyLab();

        public void Dispose()
        {
            _proxy.Dispose();
        }

        [Fact]
        public void ExportsIntoANewVirtualMachineOnTheHost()
        {
            using (var lab = new VSphereLab())
            {
                var server = lab.Connect();
                var cache = new Mock<IEsxServerCacheService>();
                cache.Setup(c => c.GetEsxServer("localhost", lab.Port, "root", "password")).Returns(server);
                var factory = new VirtualMachineFactory(new VmdkVirtualDiskFactory(Mock.Of<IWin32>()), cache.Object, null, null, null, null, null, null, null, null, _proxy.VddkApis());
                var location = (VmwareEsxVirtualMachineLocation)new VirtualMachineLocationFactory().FromEsxLocation("localhost", lab.Port, "root", "password",
                    lab.Datastore.Value, lab.Pool.Value, lab.ComputeResource.Value, lab.Datacenter.Value, "web01");
                location.ProxyProcessDescription = new VMProxyProcessDescription { Id = Guid.NewGuid(), ProcessJobType = "Export" };
                var parameters = new VirtualMachineParameters { RamMegabytes = 1022, ProcessorCount = 1, CoresPerProcessor = 1, OperatingSystemFamily = OperatingSystemFamily.WindowsServer2016 };
                parameters.DisksToStorageControllerMapping[Contracts.Metadata.Storage.StorageBusType.Scsi] = new uint[] { 0 };

                using (var vm = (ESXiVirtualMachine)factory.Create(location, parameters, Mock.Of<ICommonMetadata>(), null, CancellationToken.None))
                {
                    Assert.Equal(1024u, parameters.RamMegabytes);
                    var disk = Mock.Of<IVirtualDiskExportInfo>(d => d.DiskNumber == 0 && d.CapacityInBytes == 1UL << 20 && d.BytesToExport == 1UL << 20);
                    vm.VerifyVirtualDisksExportInfo(new[] { disk });
                    vm.AddNewDisk("disk0", 2048, 512, null, null);
                    string diskName = vm.DiskNames.Single();
                    foreach (var file in lab.Inventory.Files.Where(f => f.Key.EndsWith(".vmdk", StringComparison.Ordinal)))
                    {
                        string path = Path.Combine(_proxy.Folder, file.Key.Substring(1, file.Key.IndexOf(']') - 1), file.Key.Substring(file.Key.IndexOf(']') + 1).Trim());
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        File.WriteAllBytes(path, new byte[file.Value]);
                    }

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
        }
    }
}
