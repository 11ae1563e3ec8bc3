/*
 * Runs the Azure export target end to end against an Azurite server, through the same
 * VirtualMachineFactory that the builder uses. It creates a machine with two disks and writes base
 * data, then layers a snapshot over one disk and discards it. It re-attaches to check that sizes
 * and base data persisted, and finally removes the machine. Blob listings are read through a
 * separate client, so what the container holds is checked independently of the machine.
 */
using System;
using System.Linq;
using System.Threading;
using Moq;
using Replay.Common.Containers.Implementation.Buffers;
using Replay.Common.Contracts.Cloud.Credentials;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Virtualization.Azure;
using Replay.Common.Implementation.Cloud.WindowsAzure;
using Replay.Common.Implementation.Tests.Cloud;
using Replay.Common.Implementation.Virtualization;
using Replay.Common.Implementation.Virtualization.Azure;
using Replay.Common.Implementation.Virtualization.Vhd;
using Xunit;

namespace Replay.Common.Implementation.Tests.Virtualization
{
    /// <summary>
    /// The Azure export target against Azurite, through VirtualMachineFactory as the builder makes it:
    /// the machine's disks are VHD page blobs in its container.
    /// </summary>
    public class WindowsAzureTargetTests : IClassFixture<AzuriteServer>
    {
        private static readonly CancellationToken None = CancellationToken.None;

        /// <summary>
        /// The Azurite fixture's account, key, protocol and endpoint, carried over as Resource
        /// Manager credentials.
        /// </summary>
        private readonly WindowsAzureResourceManagerCredentials _credentials;

        public WindowsAzureTargetTests(AzuriteServer server)
        {
            _credentials = new WindowsAzureResourceManagerCredentials
            {
                Protocol = server.Credentials.Protocol,
                AccountName = server.Credentials.AccountName,
                AccountKey = server.Credentials.AccountKey,
                ServiceEndpoint = server.Credentials.ServiceEndpoint
            };
        }

        [Fact]
        public void DisksArePageBlobsWithASnapshotLayer()
        {
            // Only the Azure factory is supplied; every other collaborator is null, so the
            // location type alone has to route to it.
            var factory = new VirtualMachineFactory(null, null, null, null, null, null, null, null, null,
                new WindowsAzureVirtualMachineFactory(new VhdVirtualDiskFactory()), null);
            var location = Location("web01-disks");
            var parameters = new VirtualMachineParameters { Name = "web01" };
            var agent = Mock.Of<ICommonMetadata>();
            var data = new byte[4096];
            // Seed 4 makes the 4096 bytes the same on every run.
            new Random(4).NextBytes(data);

            using (var machine = factory.Create(location, parameters, agent, _credentials, None))
            {
                // 2048 sectors of 512 bytes make a 1 MiB disk; disk1 below is 4096 sectors, or 2
                // MiB.
                machine.AddNewDisk("disk0", 2048, 512, null);
                machine.AddNewDisk("disk1", 4096, 512, null);
                using (var disks = machine.OpenDisks())
                {
                    // Eight 512-byte sectors from sector 100 put the 4096 random bytes at byte
                    // offset 51200 of disk1's base.
                    disks.GetDisk("disk1").Write(VirtualDiskTarget.Base, 100, 8, 512, new AdHocBuffer<byte>(data));
                }

                machine.TakeSnapshot();
                using (var disks = machine.OpenDisks())
                {
                    // The snapshot layer is a separate blob named after its disk.
                    Assert.Equal("disk1-snapshot.vhd", disks.GetDisk("disk1").SnapshotFileName);
                    // Zeroing sector 100 in the snapshot alone must not change the base.
                    disks.GetDisk("disk1").Write(VirtualDiskTarget.Snapshot, 100, 1, 512, new AdHocBuffer<byte>(new byte[512]));
                    // Reading through the snapshot gives the zeroed first sector followed by base
                    // bytes 512 to 4095, so unwritten sectors fall through to the base.
                    Assert.Equal(new byte[512].Concat(data.Skip(512)), Read(disks.GetDisk("disk1"), VirtualDiskTarget.Snapshot));
                }

                machine.ClearSnapshot();
                var container = CloudBlobClientGenerator.Create(_credentials.Protocol, _credentials.AccountName, _credentials.AccountKey, _credentials.ServiceEndpoint).GetContainerReference("web01-disks");
                // After ClearSnapshot only the two base VHD blobs remain, and the snapshot blob is
                // gone.
                Assert.Equal(new[] { "disk0.vhd", "disk1.vhd" }, container.ListBlobs().Select(blob => blob.Uri.Segments.Last()).OrderBy(name => name));
            }

            using (var machine = factory.Attach(location, parameters, agent, _credentials, None))
            {
                // Attach finds both disks again from the container alone.
                Assert.Equal(new[] { "disk0", "disk1" }, machine.DiskNames.OrderBy(name => name));
                using (var disks = machine.OpenDisks())
                {
                    // disk0 keeps its 2048-sector size, and disk1's base still holds the original
                    // data without the discarded snapshot write.
                    Assert.Equal(2048ul, disks.GetDisk("disk0").TotalSectorCapacity);
                    Assert.Equal(data, Read(disks.GetDisk("disk1"), VirtualDiskTarget.Base));
                }

                machine.Remove();
            }

            // After Remove, attaching to the same location fails.
            var error = Assert.Throws<InvalidOperationException>(() => factory.Attach(location, parameters, agent, _credentials, None));
            // The message is the localized cannot-attach text filled with the location's
            // description, here "Azure web01-disks".
            Assert.Equal(string.Format(VirtualizationLocalization.CannotAttachToVirtualMachine, location.Description), error.Message);
        }

        private static IWindowsAzureVirtualMachineLocation Location(string containerName)
        {
            // The disks' container is set through DisksLocation; the name and description are only
            // what the machine and error message report.
            return Mock.Of<IWindowsAzureVirtualMachineLocation>(l => l.Name == "web01" && l.Description == "Azure " + containerName
                && l.DisksLocation == new VirtualDiskParameters { ContainerName = containerName });
        }

        /// <summary>
        /// Reads the same 8-sector range at sector 100 that the test wrote, as 4096 bytes.
        /// </summary>
        private static byte[] Read(IVirtualDisk disk, VirtualDiskTarget target)
        {
            var data = new byte[4096];
            disk.Read(target, 100, 8, 512, new AdHocBuffer<byte>(data));
            return data;
        }
    }
}
