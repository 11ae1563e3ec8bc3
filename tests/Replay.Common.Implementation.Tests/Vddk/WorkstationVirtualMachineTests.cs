/*
 * Runs one machine through its whole life. The factory creates it in a folder under the proxy lab,
 * disks are added and written through a disks handle, and a snapshot is taken and cleared; then
 * the .vmx text and the .vmdk files are checked. The same location is then attached with new
 * parameters, which rewrites the .vmx, and the written sector is read back before Remove deletes
 * the folder. Each step relies on the one before: the attach expects the two disks the create
 * left, and the last attach expects the folder that Remove deleted.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Moq;
using Replay.Common.Containers.Implementation.Buffers;
using Replay.Common.Contracts.Export;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Win32Api;
using Replay.Common.Implementation.Virtualization;
using Replay.Common.Implementation.Virtualization.Vmdk;
using Xunit;

namespace Replay.Common.Implementation.Tests.Vddk
{
    /// <summary>
    /// The VMware Workstation export target in a temp folder, its disks through the disk library
    /// stand-in behind the proxy (so it shares VMwareProxy.Service.exe with the other proxy tests).
    /// </summary>
    [Collection("VMwareProxy.Service.exe")]
    public class WorkstationVirtualMachineTests
    {
        [Fact]
        public void ExportsIntoAMachineInAFolderAndAttachesToItAgain()
        {
            // Everything below uses proxy.Folder and proxy.VddkApis(), so it all stays inside this
            // using block.
            using (var proxy = new VddkProxyLab())
            {
                // Only the VMDK disk factory, a mocked IWin32 and the proxy's APIs are supplied;
                // the nulls are the other positional dependencies, which this path must not
                // dereference.
                var factory = new VirtualMachineFactory(new VmdkVirtualDiskFactory(Mock.Of<IWin32>()), null, null, null, null, null, null, null,
                    Mock.Of<IWin32>(), null, proxy.VddkApis());
                var location = (VmwareWorkstationVirtualMachineLocation)new VirtualMachineLocationFactory().FromWorkstationPath(proxy.Folder, "Web01");
                location.ProxyProcessDescription = new VMProxyProcessDescription { Id = Guid.NewGuid(), ProcessJobType = "Export" };
                // RamMegabytes 1022 comes out as memsize 1024 in the .vmx checked below, and 1
                // processor of 2 cores as numvcpus 2.
                var parameters = new VirtualMachineParameters { RamMegabytes = 1022, ProcessorCount = 1, CoresPerProcessor = 2 };
                string machineFolder = Path.Combine(proxy.Folder, "Web01");
                var data = new byte[512];
                // One nonzero byte makes the written sector differ from an unwritten, zeroed one
                // when it is read back after the attach.
                data[7] = 0x5A;

                // Create writes Web01.vmx at once, before any disk is added.
                using (var vm = (IVddkApiVirtualMachine)factory.Create(location, parameters, Mock.Of<ICommonMetadata>(), null, CancellationToken.None))
                {
                    Assert.True(File.Exists(Path.Combine(machineFolder, "Web01.vmx")));
                    // With no bus type given, disk0 ends up at scsi0:0 on an lsilogic controller;
                    // disk1 asks for SATA and ends up at sata0:0.
                    vm.AddNewDisk("disk0", 2048, 512, null);
                    vm.AddNewDisk("disk1", 1024, 512, null, busType: StorageBusType.Sata);
                    using (IVirtualMachineDisksHandle handle = vm.OpenDisks())
                    {
                        // One 512-byte sector at sector 3 of disk1; the same sector is read back
                        // after the attach.
                        handle.GetDisk("disk1").Write(VirtualDiskTarget.Data, 3, 1, 512, new AdHocBuffer<byte>(data));
                        // While a disks handle is open, a second OpenDisks throws.
                        Assert.Throws<InvalidOperationException>(() => vm.OpenDisks());
                    }

                    // A snapshot is a child disk of each disk; clearing it deletes them.
                    vm.TakeSnapshot();
                    // Two base disks plus one child each make 4 .vmdk files.
                    Assert.Equal(4, Directory.GetFiles(machineFolder, "*.vmdk").Length);
                    vm.ClearSnapshot();
                }

                string vmx = File.ReadAllText(Path.Combine(machineFolder, "Web01.vmx"));
                Assert.All(new[] { "displayName = \"Web01\"", "memsize = \"1024\"", "numvcpus = \"2\"", "scsi0.virtualDev = \"lsilogic\"",
                    "scsi0:0.fileName = \"disk0.vmdk\"", "sata0:0.fileName = \"disk1.vmdk\"", "firmware = \"bios\"" }, entry => Assert.Contains(entry, vmx));
                // No EthernetAdapterCount was given, so no ethernet entries are written.
                Assert.DoesNotContain("ethernet", vmx);
                // Only the two base files remain, so ClearSnapshot deleted both children.
                Assert.Equal(new[] { "disk0.vmdk", "disk1.vmdk" }, Directory.GetFiles(machineFolder, "*.vmdk").Select(Path.GetFileName).OrderBy(f => f));

                // Attaching writes the .vmx again: a UEFI machine with two adapters; the firmware line is replaced, not added.
                parameters = new VirtualMachineParameters { RamMegabytes = 1022, ProcessorCount = 1, CoresPerProcessor = 2, SystemBiosType = BiosType.UEFI, EthernetAdapterCount = 2 };
                // Attach reuses the existing folder and disks but writes the new parameters into
                // the .vmx.
                using (IVirtualMachine vm = factory.Attach(location, parameters, Mock.Of<ICommonMetadata>(), null, CancellationToken.None))
                {
                    Assert.Equal(new[] { "disk0", "disk1" }, vm.DiskNames);
                    vmx = File.ReadAllText(Path.Combine(machineFolder, "Web01.vmx"));
                    // Exactly one firmware line, so the bios line from Create was replaced rather
                    // than a second one appended.
                    Assert.Single(vmx.Split('\n'), line => line.StartsWith("firmware ", StringComparison.Ordinal));
                    Assert.Contains("firmware = \"efi\"", vmx);
                    Assert.All(new[] { "ethernet0.present = \"TRUE\"", "ethernet1.present = \"TRUE\"" }, entry => Assert.Contains(entry, vmx));
                    // Two adapters give ethernet0 and ethernet1 only.
                    Assert.DoesNotContain("ethernet2", vmx);
                    var read = new AdHocBuffer<byte>(new byte[512]);
                    using (IVirtualMachineDisksHandle handle = vm.OpenDisks())
                    {
                        handle.GetDisk("disk1").Read(VirtualDiskTarget.Data, 3, 1, 512, read);
                    }

                    // The sector written before the snapshot survived the snapshot, the clear,
                    // disposal and the attach.
                    Assert.Equal(data, read.Block);
                    vm.Remove();
                }

                Assert.False(Directory.Exists(machineFolder));
                // With the folder gone, attaching the same location throws FileNotFoundException
                // instead of making a new machine.
                Assert.Throws<FileNotFoundException>(() => factory.Attach(location, parameters, Mock.Of<ICommonMetadata>(), null, CancellationToken.None));
            }
        }
    }
}
