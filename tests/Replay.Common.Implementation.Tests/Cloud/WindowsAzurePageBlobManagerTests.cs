/*
 * Exercises the Azure page-blob layer against an Azurite server that the class fixture shares.
 * Helpers build a blob client from the fixture's credentials, upload bytes through
 * WindowsAzureCloudPageBlobStream and read blobs back into memory through the manager. One test
 * checks that writes to an unsized stream append to each other. The other runs a base VHD and its
 * snapshot through listing, download, server-side copy, merge and delete in that order, because
 * each step works on what the step before it left behind.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.WindowsAzure.Storage.Blob;
using Replay.Common.Implementation.Cloud.WindowsAzure;
using Replay.Common.Implementation.Cloud.WindowsAzure.PageBlob;
using Replay.Common.Implementation.Tests.Vhd;
using Replay.Common.Implementation.Virtualization.Vhd;
using Xunit;

namespace Replay.Common.Implementation.Tests.Cloud
{
    /// <summary>
    /// The VHD page-blob jobs against Azurite: a fixed base VHD "srv.disk.vhd" and its differencing
    /// "srv.disk-snapshot.vhd" (the name the Azure disk gives its snapshot; VhdMergeTests' files) are
    /// listed, downloaded, copied, merged, deleted.
    /// </summary>
    public class WindowsAzurePageBlobManagerTests : IClassFixture<AzuriteServer>
    {
        /// <summary>
        /// Supplies the account credentials that every client and manager in this class is built
        /// from.
        /// </summary>
        private readonly AzuriteServer _server;

        public WindowsAzurePageBlobManagerTests(AzuriteServer server)
        {
            _server = server;
        }

        private CloudBlobContainer Container(string name)
        {
            var credentials = _server.Credentials;
            // Container creation is idempotent, so a helper can name "target" again after the
            // manager has already created it.
            var container = CloudBlobClientGenerator.Create(credentials.Protocol, credentials.AccountName, credentials.AccountKey, credentials.ServiceEndpoint).GetContainerReference(name);
            container.CreateIfNotExists();
            return container;
        }

        private static void Upload(CloudBlobContainer container, string name, byte[] data)
        {
            // The stream is given the final length up front, and the assertion checks that writing
            // the data leaves that length unchanged.
            using (var stream = new WindowsAzureCloudPageBlobStream(container.GetPageBlobReference(name), data.Length))
            {
                stream.Write(data, 0, data.Length);
                Assert.Equal(data.Length, stream.Length);
            }
        }

        private static byte[] Download(IWindowsAzurePageBlobManager manager, string container, string name)
        {
            // The whole blob is buffered, so the returned bytes can be compared directly with what
            // was uploaded.
            var output = new MemoryStream();
            manager.DownloadBlob(container, name, output);
            return output.ToArray();
        }

        [Fact]
        public void ShortWritesFollowEachOther()
        {
            byte[] a = Enumerable.Repeat((byte)1, 100).ToArray(), b = Enumerable.Repeat((byte)2, 100).ToArray();
            var container = Container("short");
            // No size is passed here, so the stream has to grow as the writes arrive.
            using (var stream = new WindowsAzureCloudPageBlobStream(container.GetPageBlobReference("short.bin")))
            {
                stream.Write(a, 0, a.Length);
                stream.Write(b, 0, b.Length);
                // The 200 shows that the second 100-byte write landed right after the first one.
                Assert.Equal(200, stream.Length);
                stream.Position = 0;
                var read = new byte[1024];
                // The buffer holds 1024 bytes but the read returns 200, so reads stop at the
                // logical length the writes produced.
                Assert.Equal(200, stream.Read(read, 0, read.Length));
                Assert.Equal(a.Concat(b), read.Take(200));
            }

            container.Delete();
        }

        [Fact]
        public void ListDownloadCopyMergeDelete()
        {
            var content = new byte[16 * 1024];
            // The fixed seed makes the 16 KiB of content the same on every run.
            new Random(7).NextBytes(content);
            byte[] baseFile = content.Concat(VhdMergeTests.Footer(content.Length, 2, -1)).ToArray();
            var source = Container("vhds");
            Upload(source, "srv.disk.vhd", baseFile);
            Upload(source, "srv.disk-snapshot.vhd", VhdMergeTests.Snapshot());
            var manager = new WindowsAzurePageBlobManagerFactory(new VhdVirtualDiskMergerFactory()).Create(_server.Credentials, CancellationToken.None);

            var blobs = manager.ListBlobs(new StorageAccountLocalPath { ContainerName = "vhds" });
            // Listing order is not part of the contract, so the keys are sorted ordinally. The
            // snapshot name comes first because '-' (0x2D) sorts before '.' (0x2E).
            Assert.Equal(new[] { "srv.disk-snapshot.vhd", "srv.disk.vhd" }, blobs.Keys.OrderBy(k => k, StringComparer.Ordinal));
            // Values are blob addresses ending in container and name, not bare names.
            Assert.EndsWith("/vhds/srv.disk.vhd", blobs["srv.disk.vhd"]);
            // A missing container lists as empty, but downloading from it at the next step throws.
            Assert.Empty(manager.ListBlobs(new StorageAccountLocalPath { ContainerName = "none" }));
            Assert.Equal(baseFile, Download(manager, "vhds", "srv.disk.vhd"));
            Assert.Throws<InvalidOperationException>(() => Download(manager, "none", "srv.disk.vhd"));

            // The copy creates the target container and starts a server-side copy; a second copy
            // finds the target there.
            manager.CopyBlobsBetweenContainers("vhds", "target", new[] { "srv.disk.vhd" });
            var copy = Container("target").GetPageBlobReference("srv.disk.vhd");
            copy.FetchAttributes();
            // Polls the copy state every 100 ms, at most 100 times (about 10 seconds), until the
            // copy is no longer pending.
            for (int i = 0; i < 100 && copy.CopyState.Status == CopyStatus.Pending; i++)
            {
                Thread.Sleep(100);
                copy.FetchAttributes();
            }

            Assert.Equal(baseFile, Download(manager, "target", "srv.disk.vhd"));
            Assert.Throws<InvalidOperationException>(() => manager.CopyBlobsBetweenContainers("vhds", "target", new[] { "srv.disk.vhd" }));

            // The merge writes the sectors the snapshot holds into the target's copy of the base.
            manager.MergeVhdBlobs("vhds", "target", new[] { "srv.disk.vhd" });
            // The base is cloned so that the expected image can be changed without touching
            // baseFile, which is still compared with the source later.
            byte[] expected = baseFile.ToArray();
            // Bytes 5120 through 6143, 1024 in all, are expected to carry the snapshot's data;
            // every other byte stays as in the base.
            for (int i = 4096 + 1024; i < 4096 + 2048; i++)
            {
                expected[i] = 0xAB;
            }

            Assert.Equal(expected, Download(manager, "target", "srv.disk.vhd"));
            // Asking to merge a name with no matching blob throws.
            Assert.Throws<InvalidOperationException>(() => manager.MergeVhdBlobs("vhds", "target", new[] { "other.vhd" }));

            // A name that does not exist in the container is passed along with the real ones and
            // raises nothing.
            manager.DeleteBlobsFrom("vhds", new[] { "srv.disk.vhd", "srv.disk-snapshot.vhd", "absent.vhd" });
            Assert.Empty(manager.ListBlobs(new StorageAccountLocalPath { ContainerName = "vhds" }));
            source.Delete();
            Container("target").Delete();
        }
    }
}
