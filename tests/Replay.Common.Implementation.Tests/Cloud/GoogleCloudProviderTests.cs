/*
 * Runs one end-to-end scenario for GoogleCloudProvider against the GcsServer fixture, which xUnit
 * shares across the class. The credentials send every call to the fake server, and the .p12 key is
 * found by walking up from the test's base directory. The scenario covers bucket creation and
 * listing, streamed and multi-part writes, whole and positioned reads, listing, sizes, copy and
 * deletes, and ends with the bucket deleted.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Replay.Common.Contracts.Cloud.Credentials;
using Replay.Common.Contracts.Cloud.Google;
using Replay.Common.Implementation.Cloud;
using Replay.Common.Implementation.Cloud.Google;
using Xunit;

namespace Replay.Common.Implementation.Tests.Cloud
{
    public class GoogleCloudProviderTests : IClassFixture<GcsServer>
    {
        private readonly GcsServer _server;

        public GoogleCloudProviderTests(GcsServer server)
        {
            _server = server;
        }

        [Fact]
        public void BucketsFoldersFilesAndTransfers()
        {
            // A throwaway self-signed key for this test, in the .p12 form Google hands out (password "notasecret").
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            // If the key file is never found, dir eventually becomes null and Path.Combine throws.
            while (!File.Exists(Path.Combine(dir, "Cloud", "gcs-service-account.p12")))
            {
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            }

            var credentials = new GoogleCredentials
            {
                ProjectId = "project", ServiceAccountEmail = "backup@project.iam.gserviceaccount.com", CertificateFilePath = Path.Combine(dir, "Cloud", "gcs-service-account.p12"),
                PrivateKey = "notasecret", ServiceEndpoint = _server.Endpoint
            };
            var configuration = new GoogleCloudConfiguration { ReadBufferSize = 256 * 1024, WriteBufferSize = 256 * 1024, MaxDownloadThreads = 4 };
            // 3 MiB + 7 bytes is 3145735 bytes, which is not a multiple of the 256 KiB buffers, so
            // the last chunk is partial.
            var data = AmazonCloudProviderTests.Data(3 * 1024 * 1024 + 7);
            using (var provider = new GoogleCloudProvider(credentials, configuration, false))
            {
                // A project without buckets gets a list with no items.
                Assert.Empty(provider.ListContainers());
                provider.CreateContainer("gcs");
                Assert.Equal(new[] { "gcs" }, provider.ListContainers());
                Assert.True(provider.IsContainerExists("gcs"));
                Assert.False(provider.IsContainerExists("none"));

                long written = 0;
                // The progress callback may run on other threads, so the counter is updated with
                // Interlocked.
                using (var writer = provider.GetWriter("gcs", "dir/sub/a.bin", CancellationToken.None, n => Interlocked.Add(ref written, (long)n)))
                {
                    writer.Write(data, 0, data.Length);
                }

                // Every written byte must be reported exactly once by the time the writer is
                // disposed.
                Assert.Equal(data.Length, Interlocked.Read(ref written));

                // Two whole parts (GoogleWriteStream.PartSize), both sent before the close: the close still finishes the upload.
                var parts = AmazonCloudProviderTests.Data(2 * 1310720);
                long sent = 0;
                using (var writer = provider.GetWriter("gcs", "parts.bin", CancellationToken.None, n => Interlocked.Add(ref sent, (long)n)))
                {
                    writer.Write(parts, 0, parts.Length);
                    // Waits up to 30 s for all bytes to be reported before Dispose runs. SpinUntil
                    // returns false on timeout without failing the test, and the download below
                    // then checks the content.
                    SpinWait.SpinUntil(() => Interlocked.Read(ref sent) == parts.Length, 30000);
                }

                var downloaded = new MemoryStream();
                provider.DownloadFile("gcs", "parts.bin", downloaded, FileLoadOption.Create, CancellationToken.None, null);
                Assert.Equal(parts, downloaded.ToArray());
                provider.DeleteFile("gcs", "parts.bin");
                // After the delete, the fake server answers 404, and the provider surfaces that as
                // its own exception type.
                Assert.Throws<GoogleCloudProviderException>(() => provider.DownloadFile("gcs", "parts.bin", new MemoryStream(), FileLoadOption.Create, CancellationToken.None, null));
                provider.UploadFile("gcs", new MemoryStream(new byte[10]), "dir/b.bin", FileLoadOption.Create, CancellationToken.None, null);
                // The expected list includes the nested object, so files are listed through every
                // level under the folder, in name order.
                Assert.Equal(new[] { "dir/b.bin", "dir/sub/a.bin" }, provider.ListFiles("gcs", "dir"));
                // Folder names keep the trailing slash that comes from the listing's prefixes.
                Assert.Equal(new[] { "dir/sub/" }, provider.ListFolders("gcs", "dir"));
                Assert.True(provider.IsFolderExists("gcs", "dir"));
                // The folder size adds the nested 3145735-byte object to the 10-byte one.
                Assert.Equal(data.Length + 10, provider.GetFolderSize("gcs", "dir/"));
                Assert.True(provider.IsFileExists("gcs", "dir/b.bin"));
                Assert.Equal(10, provider.GetFileSize("gcs", "dir/b.bin"));

                var output = new MemoryStream();
                provider.DownloadFile("gcs", "dir/sub/a.bin", output, FileLoadOption.Create, CancellationToken.None, null);
                Assert.Equal(data, output.ToArray());
                using (var reader = provider.GetReader("gcs", "dir/sub/a.bin", CancellationToken.None))
                {
                    // Setting Position before reading makes the copy start at byte 1000.
                    reader.Position = 1000;
                    var all = new MemoryStream();
                    reader.CopyTo(all);
                    Assert.Equal(data.Skip(1000), all.ToArray());
                }

                provider.CopyFile("gcs", "dir/b.bin", "gcs", "copy.bin");
                provider.DeleteFile("gcs", "copy.bin");
                provider.DeleteFolder("gcs", "dir");
                // By now parts.bin and copy.bin are deleted and the folder delete removed
                // everything under "dir", so the bucket is empty.
                Assert.Empty(provider.ListFiles("gcs", string.Empty));
                provider.DeleteContainer("gcs");
                // With the bucket gone, the size lookup fails with the provider's exception.
                Assert.Throws<GoogleCloudProviderException>(() => provider.GetFileSize("gcs", "dir/b.bin"));
            }
        }
    }
}
