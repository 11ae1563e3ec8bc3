/*
 * Drives VirtualDiskDriverService against mocked service control, driver library, Win32 and
 * validator to check how replay volumes are mounted, listed and dismounted. The constructor wires
 * every mock into one service. Each test then adds setups for the driver calls it expects and
 * asserts on the mount objects the service builds from the driver's QueryVolumeOutput. Kernel
 * volume names in the \??\ form come back in the \\?\ form with a trailing backslash, and the
 * Output helper supplies the header bytes the service decodes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using Moq;
using Replay.Common.Contracts.Metadata.Storage;
using Replay.Common.Contracts.Mounts;
using Replay.Common.Contracts.TevoLib;
using Replay.Common.Contracts.VirtualDiskDriver;
using Replay.Common.Contracts.Win32Api;
using Replay.Common.Contracts.WindowsServices;
using Replay.Common.Implementation.ReplayEngine.Message;
using Replay.Common.Implementation.VirtualDiskDriver;
using Replay.ServiceHost.Contracts.Configuration;
using Xunit;

namespace Replay.Common.Implementation.Tests.VirtualDiskDriver
{
    public class VirtualDiskDriverTests
    {
        private readonly Mock<IServiceControlManager> _scm = new Mock<IServiceControlManager>();
        private readonly Mock<IWindowsService> _driver = new Mock<IWindowsService>();
        private readonly Mock<ITevoLibWrapper> _tevo = new Mock<ITevoLibWrapper>();
        private readonly Mock<IWin32> _win32 = new Mock<IWin32>();
        private readonly Mock<IVolumeImageMountabilityValidator> _validator = new Mock<IVolumeImageMountabilityValidator>();
        /// <summary>
        /// xUnit builds a new instance for each test, so every test starts from fresh mocks, and
        /// setups a test adds later override the ones made here.
        /// </summary>
        private readonly VirtualDiskDriverService _service;

        public VirtualDiskDriverTests()
        {
            // The driver is looked up by service name; returning null here instead marks the
            // driver as not installed.
            _scm.Setup(s => s.OpenService("aavdisk")).Returns(_driver.Object);
            _validator.Setup(v => v.Validate(It.IsAny<string>(), It.IsAny<MountFlags>(), It.IsAny<IEnumerable<IVirtualDiskDriverMount>>())).Returns(true);
            var configuration = Mock.Of<IConfigurationService>(c => c.ReadSingleSettingOrDefault("VirtualDiskDriverService", It.IsAny<Func<VirtualDiskDriverConfiguration>>())
                == new VirtualDiskDriverConfiguration { MountTimeout = TimeSpan.FromSeconds(5) });
            _service = new VirtualDiskDriverService(_scm.Object, _tevo.Object, _win32.Object, _validator.Object, configuration);
        }

        [Fact]
        public void MountedRecoveryPointIsFoundAtItsUserModeVolumeName()
        {
            var kernelName = new VolumeName(@"\??\Volume{1}");
            string mountPoint;
            _tevo.Setup(t => t.MountReplay(0x0100007Fu, 8006, "image-1", 5, 1, 1, "X", null, null, null, null, 0, out kernelName, out mountPoint));
            _tevo.Setup(t => t.QueryVirtualDiskVolume(kernelName)).Returns(Output(kernelName, "image-1"));
            // The lookup uses \\?\Volume{1}\, the user-mode form of the kernel name. It first
            // returns an empty mount point and then X:\, and X:\ is what MountWithTimeout reports.
            _win32.SetupSequence(w => w.GetVolumeMountPoint(It.Is<VolumeName>(v => v.GuidName == @"\\?\Volume{1}\"))).Returns("").Returns(@"X:\");

            var mount = _service.MountWithTimeout(IPAddress.Loopback, 8006, "image-1", 5, 1, MountFlags.Writable, "X", null, null);

            _driver.Verify(d => d.Start());
            Assert.Equal(@"X:\", mount.MountPoint);
            // Every field is read back from the query output: the endpoint is rebuilt from the
            // packed address and port, flags 1 becomes Writable, and a loopback engine yields the
            // remote name localhost.
            Assert.Equal(new object[] { "127.0.0.1:8006", "image-1", "image-1", 5u, 1u, MountFlags.Writable, "localhost" },
                new object[] { mount.ReplayEngineEndPoint.ToString(), mount.VolumeImageId, mount.CloudVolumeImageId.ToString(), mount.Epoch, mount.StartEpoch, mount.Flags, mount.RemoteMountName });
            // The header object is deserialized from the bytes that follow the zeroed legacy
            // header.
            Assert.Equal("header object", mount.GetEncapsulatedHeaderObject<string>());

            mount.Dismount();
            // Dismounting one mount reaches the driver by its kernel-form name.
            _tevo.Verify(t => t.DismountVirtualDiskVolume(kernelName));
            _service.DismountAll();
            _tevo.Verify(t => t.DismountAllVirtualDiskVolumes());
        }

        [Fact]
        public void MountsListSkipsVolumesTheDriverCannotQuery()
        {
            var good = new VolumeName(@"\??\Volume{2}");
            var broken = new VolumeName(@"\??\Volume{3}");
            // The broken volume is listed first, so a failed query must skip only that volume and
            // not end the listing.
            _tevo.Setup(t => t.EnumerateVirtualDiskVolumes()).Returns(new[] { broken, good });
            _tevo.Setup(t => t.QueryVirtualDiskVolume(good)).Returns(Output(good, "image-2"));
            _tevo.Setup(t => t.QueryVirtualDiskVolume(broken)).Throws(new TevoLibraryErrorException("broken"));
            // A mount point that cannot be read leaves MountPoint null instead of dropping the
            // volume.
            _win32.Setup(w => w.GetVolumeMountPoint(It.IsAny<VolumeName>())).Throws(new Win32ApiFailedException("gone", 2));

            var mount = Assert.Single(_service.GetMounts());
            Assert.Equal(@"\\?\Volume{2}\", mount.VirtualVolumeName.GuidName);
            Assert.Null(mount.MountPoint);

            // A second writable mount of the image is refused; so is a security provider without credentials.
            _validator.Setup(v => v.Validate("image-2", MountFlags.Writable, It.Is<IEnumerable<IVirtualDiskDriverMount>>(m => m.Single().VolumeImageId == "image-2"))).Returns(false);
            // Mount hands the validator the mounts the driver currently reports, here only
            // image-2, so the refusal surfaces as this exception.
            Assert.Throws<MultipleConcurrentWritableMountsException>(() => _service.Mount(IPAddress.Loopback, 8006, "image-2", 5, 1, MountFlags.Writable, "X", null, null));
            // With MountFlags.None the Writable-only override does not match, so only the missing
            // credentials cause the failure.
            Assert.Throws<ArgumentNullException>(() => _service.Mount(IPAddress.Loopback, 8006, "image-2", 5, 1, MountFlags.None, "X", "ssh", null));

            _scm.Setup(s => s.OpenService("aavdisk")).Returns((IWindowsService)null);
            Assert.False(_service.IsDriverInstalled);
            Assert.Equal("The virtual disk driver is not installed, so the mounts cannot be enumerated.",
                Assert.Throws<InvalidOperationException>(() => _service.GetMounts()).Message);
        }

        [Fact]
        public void MountPointsForTheDriverLibrary()
        {
            // The volume separator is ':' on Windows (X:\), '/' under Mono on Linux.
            Assert.Equal("X" + Path.VolumeSeparatorChar + Path.DirectorySeparatorChar, VirtualDiskDriverService.GetMountPointForTevoLib(true, "xyz", null));
            // An empty name yields the wildcard "*" instead of a drive letter.
            Assert.Equal("*", VirtualDiskDriverService.GetMountPointForTevoLib(true, "", null));
            // For a folder mount the given path is used as is and the name is ignored.
            Assert.Equal(@"C:\mounts\a", VirtualDiskDriverService.GetMountPointForTevoLib(false, "x", @"C:\mounts\a"));

            // The constructor takes a MountType, which surfaces as the matching MountFlags value.
            var described = new VirtualDiskDriverMount("image-3", new VolumeName(@"\\?\Volume{4}\"), @"D:\", "server", MountType.Writable);
            Assert.Equal(new object[] { @"D:\", "image-3", MountFlags.Writable, "server" }, new object[] { described.MountPoint, described.VolumeImageId, described.Flags, described.RemoteMountName });
        }

        /// <summary>
        /// Builds the driver's answer for a mounted volume, with the same epochs, flags, address
        /// and port the mount test passes in.
        /// </summary>
        private static QueryVolumeOutput Output(VolumeName volumeName, string image)
        {
            var header = new MemoryStream();
            // A zero-filled block the size of LegacyFileHeader comes first, so the serialized
            // object begins right after the legacy header.
            header.Write(new byte[Marshal.SizeOf(typeof(LegacyFileHeader))], 0, Marshal.SizeOf(typeof(LegacyFileHeader)));
            new DataContractSerializer(typeof(string)).WriteObject(header, "header object");
            return new QueryVolumeOutput
            {
                VolumeName = volumeName, ImageFile = image, Epoch = 5, StartEpoch = 1, Flags = 1,
                ReplayEngineIPAddress = 0x0100007F, ReplayEnginePort = 8006, Header = header.ToArray(),
            };
        }
    }
}
