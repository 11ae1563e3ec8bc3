/*
 * Tests the EC2 stand-by machine and the EBS disk mounter, with mocks for the server factory,
 * server, instance, mounter and core metadata. The core reports itself as an EC2 instance in
 * us-east-1a, and the factory returns the mocked server only for that location and these
 * credentials. Constructing the machine finds or launches the stand-by instance from the agent's
 * image, instance type, key pair and user data, and deletes its default volume. Adding a disk
 * creates and tags an EBS volume, and disk writes reach the temp file through the mounter's device
 * path. The second test checks the refusals outside EC2 and for a running stand-by.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Amazon.EC2;
using Amazon.EC2.Model;
using Moq;
using Replay.Common.Containers.Contracts.Buffers;
using Replay.Common.Containers.Implementation.Buffers;
using Replay.Common.Contracts.Cloud.Credentials;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.EC2;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Win32Api;
using Replay.Common.Implementation.Storage;
using Replay.Common.Implementation.Tests.Virtualization;
using Replay.Common.Implementation.Virtualization;
using Replay.Common.Implementation.Virtualization.EC2;
using Replay.Common.Implementation.Virtualization.EC2Api;
using Xunit;

namespace Replay.Common.Implementation.Tests.EC2
{
    /// <summary>
    /// The EC2 stand-by machine over a fake EC2 server and instance, with EBS disks whose attached
    /// device is a temp file written through a fake Win32.
    /// </summary>
    public class Ec2StandbyMachineTests : IDisposable
    {
        private readonly AmazonCredentials _credentials = new AmazonCredentials { AccountName = "AKIA", AccountKey = "secret" };
        private readonly EC2VirtualMachineLocation _location = new EC2VirtualMachineLocation("AKIA", "subnet-1", false, false, false, false, "web");
        private readonly Mock<IEC2ServerFactory> _servers = new Mock<IEC2ServerFactory>();
        private readonly Mock<IEC2Server> _server = new Mock<IEC2Server>();
        private readonly Mock<IEC2Instance> _instance = new Mock<IEC2Instance>();
        private readonly Collection<IEC2Volume> _volumes = new Collection<IEC2Volume>();
        private readonly Mock<IEbsDiskMounter> _mounter = new Mock<IEbsDiskMounter>();
        private readonly Mock<IMetadataCacheServiceAdapter> _core = new Mock<IMetadataCacheServiceAdapter>();
        private readonly Mock<ICommonMetadata> _agent = new Mock<ICommonMetadata>();
        private readonly Mock<IWin32> _win32 = new Mock<IWin32>();
        /// <summary>
        /// Every volume the mounter attaches resolves to this temp file path, which Dispose
        /// deletes.
        /// </summary>
        private readonly string _device = Path.GetTempFileName();

        public Ec2StandbyMachineTests()
        {
            _core.Setup(c => c.GetCached()).Returns(new CoreMetadata { IsEc2Instance = true, Ec2Metadata = new Ec2Metadata { Region = EC2Region.USEast1, Zone = "us-east-1a" } });
            // Matches only the core's own region and zone with this credentials object; any other
            // call gets Moq's default null.
            _servers.Setup(f => f.Create(It.Is<EC2BasicLocation>(l => l.Region == EC2Region.USEast1 && l.Zone == "us-east-1a"), _credentials)).Returns(_server.Object);
            _server.SetupGet(s => s.AmazonClient).Returns(Mock.Of<IAmazonEC2>());
            _instance.SetupGet(i => i.InstanceId).Returns("i-1");
            _instance.SetupGet(i => i.Server).Returns(_server.Object);
            _instance.SetupGet(i => i.Status).Returns(VirtualMachineStatus.Stopped);
            _instance.SetupGet(i => i.Volumes).Returns(_volumes);
            _instance.SetupGet(i => i.Tags).Returns(new Dictionary<string, string> { { "Name", "standby" } });
            // Removes the volume from the shared collection; Single throws if no volume has that
            // ID.
            _instance.Setup(i => i.DetachVolume(It.IsAny<string>())).Callback((string id) => _volumes.Remove(_volumes.Single(v => v.VolumeId == id)));
            _mounter.Setup(m => m.AttachDisk(_credentials, It.IsAny<IEC2Volume>())).Returns(_device);
            // Each open of the device for asynchronous write builds a new writer over the file.
            _win32.Setup(w => w.OpenFileForWrite(_device, true)).Returns(() => FileWriter(_device));
            _agent.SetupGet(a => a.OSVersion).Returns(OperatingSystemFamily.WindowsServer2012R2);
            _agent.SetupGet(a => a.OSArchitecture).Returns(ProcessorArchitecture.x64);
            _agent.SetupGet(a => a.Ec2Metadata).Returns(new Ec2Metadata { InstanceType = "m5.large", AmiId = "ami-1", KeyPairName = "key", EncodedPublicKey = "ssh-rsa AAAA", UserData = new byte[] { 1 } });
        }

        public void Dispose()
        {
            File.Delete(_device);
        }

        /// <summary>
        /// Backs AddTag, FindTag and Tags with one dictionary, so a tag the machine writes can be
        /// read back. FindTag returns an empty string for a missing key.
        /// </summary>
        private static Mock<IEC2Volume> Volume(string id)
        {
            var tags = new Dictionary<string, string>();
            var volume = new Mock<IEC2Volume>();
            volume.SetupGet(v => v.VolumeId).Returns(id);
            volume.Setup(v => v.AddTag(It.IsAny<string>(), It.IsAny<string>())).Callback((string key, string value) => tags[key] = value);
            volume.Setup(v => v.FindTag(It.IsAny<string>())).Returns((string key) => tags.TryGetValue(key, out var value) ? value : string.Empty);
            volume.SetupGet(v => v.Tags).Returns(tags);
            return volume;
        }

        private static INativeIOWriter FileWriter(string path)
        {
            var writer = new Mock<INativeIOWriter>();
            writer.SetupGet(w => w.FileHandle).Returns(Mock.Of<IFileHandle>(h => h.Name == path));
            // Matches only writes whose second argument is 0. The bytes are written at once
            // through SourceMachine.Write, and the returned task is already complete.
            writer.Setup(w => w.StartWrite(It.IsAny<IBuffer<byte>>(), 0, It.IsAny<ulong>(), It.IsAny<ulong>(), It.IsAny<object>()))
                .Returns((IBuffer<byte> b, uint at, ulong offset, ulong length, object s) =>
                {
                    SourceMachine.Write(path, b, offset, length);
                    return Task.FromResult(new NativeIOOp { Buffer = b, Offset = offset, Length = length });
                });
            return writer.Object;
        }

        private EC2VirtualMachine Machine()
        {
            // Construction itself calls the server, so the first test verifies the key import, the
            // stop and the volume deletion right after this returns.
            return new EC2VirtualMachine(_servers.Object, new EbsVirtualDiskFactory(_win32.Object), _location, _mounter.Object, _core.Object,
                new VirtualMachineParameters(), _agent.Object, _credentials);
        }

        [Fact]
        public void CreatesTheStandbyInstanceAndWritesItsEbsDisksThroughTheCore()
        {
            // The agent's x64 and WindowsServer2012R2 map to x86_64 and Windows2012R2, and the
            // image found for ami-1 is ami-2.
            _server.Setup(s => s.FindImageId("ami-1", VirtualMachineArchitecture.x86_64, VirtualMachineOperatingSystem.Windows2012R2)).Returns("ami-2");
            // Matched only when the request uses the replacement image with the agent's instance
            // type, key pair and user data.
            _server.Setup(s => s.CreateInstance(It.Is<CreateInstanceRequest>(r => r.ImageId == "ami-2" && r.InstanceType == "m5.large" && r.KeyPairName == "key"), _location, _agent.Object.Ec2Metadata.UserData))
                .Returns(_instance.Object);
            // A volume already on the new instance, which construction deletes.
            _volumes.Add(Volume("vol-default").Object);
            var disk0 = Volume("vol-1");
            _server.Setup(s => s.CreateVolume(2)).Returns(disk0.Object);

            // FindInstancesByName is not set up, so Moq returns an empty sequence and a new
            // instance is created.
            EC2VirtualMachine vm = Machine();
            _server.Verify(s => s.ImportKey("key", "ssh-rsa AAAA"));
            _server.Verify(s => s.StopInstance("i-1"));
            _server.Verify(s => s.DeleteVolume(It.Is<IEC2Volume>(v => v.VolumeId == "vol-default")));

            // 1 GiB and one sector more is a 2 GiB volume, named by its tags.
            vm.AddNewDisk("disk0", 2 * 1024 * 1024 + 1, 512, null, null);
            Assert.Equal(new[] { "disk0" }, vm.DiskNames);
            // The volume's Name tag joins the instance's Name tag and the disk name.
            Assert.Equal("standby-disk0", disk0.Object.Tags["Name"]);

            var data = Enumerable.Range(0, 1024).Select(i => (byte)i).ToArray();
            // Zeroes 8 KiB of the device so untouched bytes can be checked.
            File.WriteAllBytes(_device, new byte[8192]);
            using (var handle = vm.OpenDisks())
            using (var writer = new DiskWriteCommandProcessor(new Dictionary<uint, IVirtualDisk> { { 0, handle.GetDisk("disk0") } }, VirtualDiskTarget.Data, null, null))
            using (var buffer = new AdHocBuffer<byte>(data))
            {
                // One 1024-byte write at offset 4096 of disk 0, which maps to disk0's handle.
                writer.WriteCommand(new DiskWriteCommand { DiskNumber = 0, ByteOffset = 4096, ByteLength = 1024, Buffer = buffer });
            }

            Assert.Equal(data, File.ReadAllBytes(_device).Skip(4096).Take(1024));
            // Bytes 4096-5119 hold the data and the first 4096 stay zero, so the offset passed
            // through unchanged.
            Assert.Equal(new byte[4096], File.ReadAllBytes(_device).Take(4096));
            _mounter.Verify(m => m.AttachDisk(_credentials, disk0.Object));

            vm.TakeSnapshot();
            Assert.Equal(new object[] { true, 1 }, new object[] { vm.HasSnapshotDisk, vm.SnapshotsCount });
            ((IVirtualMachine)vm).ClearSnapshot();
            Assert.False(vm.HasSnapshotDisk);
            // Removing the machine detaches and deletes the volume and terminates the instance.
            vm.Remove();
            _mounter.Verify(m => m.DetachDisk(_credentials, disk0.Object));
            _server.Verify(s => s.DeleteVolume(disk0.Object));
            _server.Verify(s => s.TerminateInstance("i-1"));
        }

        [Fact]
        public void RefusesACoreOutsideEc2AndARunningStandby()
        {
            _core.Setup(c => c.GetCached()).Returns(new CoreMetadata { IsEc2Instance = false });
            // A core outside EC2 is refused when the machine is constructed.
            Assert.Throws<InvalidOperationException>(() => Machine());
            var storage = new Mock<IStorageServiceFactory>();
            var mounter = new EbsDiskMounter(Mock.Of<ICoreMetadataService>(m => m.GetCurrent(default) == new CoreMetadata()), _servers.Object, storage.Object, _core.Object);
            _core.Setup(c => c.GetCached()).Returns(new CoreMetadata { IsEc2Instance = true, Ec2Metadata = new Ec2Metadata { Region = EC2Region.USEast1, Zone = "us-east-1a", InstanceId = "i-core" } });
            _server.Setup(s => s.FindInstanceById("i-core")).Returns(_instance.Object);
            // The mounter's own metadata service returns a default CoreMetadata while the cached
            // one says EC2, and attaching is refused with this message.
            Assert.Equal(VirtualizationLocalization.CanOnlyMountEbsVolumesWithinEC2,
                Assert.Throws<InvalidOperationException>(() => mounter.AttachDisk(_credentials, Volume("vol-1").Object)).Message);

            _server.Setup(s => s.FindInstancesByName(It.IsAny<string>())).Returns(new[] { _instance.Object });
            _instance.SetupGet(i => i.Status).Returns(VirtualMachineStatus.Running);
            // An existing stand-by that is found by name and is running makes construction fail
            // before any volume is detached.
            Assert.Equal(VirtualizationLocalization.Ec2InstanceMustBeStoppedToDoExport, Assert.Throws<InvalidOperationException>(() => Machine()).Message);
            _instance.Verify(i => i.DetachVolume(It.IsAny<string>()), Times.Never);
        }
    }
}
