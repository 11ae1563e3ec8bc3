/*
 * Tests WindowsAzureCloudProvider against the Azurite fixture, which xUnit shares across this
 * class. One test walks through containers, appending uploads and downloads, listing, sizes, seeks
 * and deletes. Another streams a multi-megabyte blob through the writer and checks that a
 * cancelled writer leaves no blob. A third checks that a bad key and a missing container both
 * surface as the provider's exception type. Each test builds its providers through the same helper
 * with fixed buffer sizes and thread counts.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Replay.Common.Contracts.Cloud;
using Replay.Common.Contracts.Cloud.Credentials;
using Replay.Common.Contracts.Cloud.Metadata;
using Replay.Common.Contracts.Cloud.WindowsAzure;
using Replay.Common.Implementation.Cloud;
using Replay.Common.Implementation.Cloud.WindowsAzure;
using Xunit;

namespace Replay.Common.Implementation.Tests.Cloud
{
    public class WindowsAzureCloudProviderTests : IClassFixture<AzuriteServer>
    {
        private readonly AzuriteServer _server;

        public WindowsAzureCloudProviderTests(AzuriteServer server)
        {
            _server = server;
        }

        private WindowsAzureCloudProvider Provider(WindowsAzureCredentials credentials = null)
        {
            var configuration = new AzureCloudConfiguration
            {
                ReadBufferSize = 256 * 1024, WriteBufferSize = 64 * 1024, MountBufferSize = 1024 * 1024,
                MaxUploadThreads = 3, MaxDownloadThreads = 4, RequestTimeout = TimeSpan.FromSeconds(30)
            };
            // Without explicit credentials, the provider uses the fixture's account and endpoint.
            return new WindowsAzureCloudProvider(credentials ?? _server.Credentials, configuration, false);
        }

        [Fact]
        public void ContainersFoldersFilesAndTransfers()
        {
            var data = AmazonCloudProviderTests.Data(300 * 1024);
            using (var provider = Provider())
            {
                provider.VerifyConnect();
                // The emulator's account is expected to report standard, not premium, storage.
                Assert.False(((AzureAccountMetadata)provider.GetAccountMetadata()).IsPremiumStorageAccount);
                provider.CreateContainer("jobs");
                Assert.Contains("jobs", provider.ListContainers());
                Assert.True(provider.IsContainerExists("jobs"));

                // The upload puts one block per write buffer; an appending one puts only the part
                // of the input the blob lacks.
                ulong uploaded = 0;
                provider.UploadFile("jobs", new MemoryStream(data, 0, 100 * 1024), "dir/sub/a.bin", FileLoadOption.Create, CancellationToken.None, n => uploaded += n);
                // The first upload sends 102400 bytes; the appending one is given all 307200 and
                // sends only the missing 204800, so the progress total is 307200.
                provider.UploadFile("jobs", new MemoryStream(data), "dir/sub/a.bin", FileLoadOption.OpenOrCreateAndAppend, CancellationToken.None, n => uploaded += n);
                Assert.Equal((ulong)data.Length, uploaded);
                provider.UploadFile("jobs", new MemoryStream(new byte[10]), "dir/b.bin", FileLoadOption.Create, CancellationToken.None, null);
                // With a token that is already cancelled, the upload throws
                // OperationCanceledException.
                Assert.Throws<OperationCanceledException>(() => provider.UploadFile("jobs", new MemoryStream(data), "c.bin", FileLoadOption.Create, new CancellationToken(true), null));

                // Only the file directly in "dir" is listed, while folder names keep a trailing
                // slash.
                Assert.Equal(new[] { "dir/b.bin" }, provider.ListFiles("jobs", "dir"));
                Assert.Equal(new[] { "dir/sub/" }, provider.ListFolders("jobs", "dir"));
                Assert.True(provider.IsFolderExists("jobs", "dir/sub"));
                Assert.False(provider.IsFolderExists("jobs", "other"));
                Assert.Equal(data.Length, provider.GetFileSize("jobs", "dir/sub/a.bin"));
                // "dir/sub" holds only a.bin, so its size equals the blob's 307200 bytes.
                Assert.Equal(data.Length, provider.GetFolderSize("jobs", "dir/sub"));
                Assert.True(provider.IsFileExists("jobs", "dir/b.bin"));
                Assert.False(provider.IsFileExists("jobs", "dir/c.bin"));
                // A missing container gives false rather than an exception.
                Assert.False(provider.IsFileExists("none", "dir/b.bin"));

                // An appending download goes on after the bytes the output holds.
                var output = new MemoryStream();
                output.Write(data, 0, 100);
                ulong downloaded = 0;
                provider.DownloadFile("jobs", "dir/sub/a.bin", output, FileLoadOption.OpenOrCreateAndAppend, CancellationToken.None, n => downloaded += n);
                Assert.Equal(data, output.ToArray());
                // The output already holds 100 bytes, so only 307200 - 100 = 307100 bytes are
                // downloaded and reported.
                Assert.Equal((ulong)data.Length - 100, downloaded);

                using (var reader = provider.GetReader("jobs", "dir/sub/a.bin", CancellationToken.None))
                {
                    reader.Seek(1000, SeekOrigin.Begin);
                    var part = new byte[5000];
                    // The test requires one Read call to return all 5000 bytes starting at offset
                    // 1000.
                    Assert.Equal(part.Length, reader.Read(part, 0, part.Length));
                    Assert.Equal(data.Skip(1000).Take(5000), part);
                    // Rewinding to 0 and copying must give back the whole blob.
                    reader.Position = 0;
                    var all = new MemoryStream();
                    reader.CopyTo(all);
                    Assert.Equal(data, all.ToArray());
                }

                provider.DeleteFile("jobs", "dir/b.bin");
                provider.DeleteFolder("jobs", "dir");
                Assert.Empty(provider.ListFiles("jobs", "dir/sub"));
                provider.DeleteContainer("jobs");
                Assert.False(provider.IsContainerExists("jobs"));
            }
        }

        [Fact]
        public void WriterUploadsBlocksInParallel()
        {
            // 9 MiB + 5 bytes is 9437189 bytes, far more than the 64 KiB write buffer, so the
            // writer has to put many blocks and the last one is partial.
            var data = AmazonCloudProviderTests.Data(9 * 1024 * 1024 + 5);
            using (var provider = Provider())
            {
                provider.CreateContainer("parts");
                long progress = 0;
                using (var writer = provider.GetWriter("parts", "big.bin", CancellationToken.None, n => Interlocked.Add(ref progress, (long)n)))
                {
                    // The first write of 1000 bytes is smaller than a buffer, and the second
                    // carries all the rest.
                    writer.Write(data, 0, 1000);
                    writer.Write(data, 1000, data.Length - 1000);
                }

                Assert.Equal(data.Length, progress);
                var output = new MemoryStream();
                provider.DownloadFile("parts", "big.bin", output, FileLoadOption.Create, CancellationToken.None, null);
                Assert.Equal(data, output.ToArray());

                var cancellation = new CancellationTokenSource();
                // The token is cancelled after the writer is created but before the first write,
                // and the blob must not exist afterwards.
                var cancelled = provider.GetWriter("parts", "cancelled.bin", cancellation.Token);
                cancellation.Cancel();
                Assert.Throws<OperationCanceledException>(() => cancelled.Write(data, 0, 10));
                Assert.False(provider.IsFileExists("parts", "cancelled.bin"));
                provider.DeleteContainer("parts");
            }
        }

        [Fact]
        public void FailuresComeAsProviderException()
        {
            // These credentials keep the fixture's account name and endpoint but replace the key.
            var wrongKey = new WindowsAzureCredentials
            {
                Protocol = "http", AccountName = _server.Credentials.AccountName,
                AccountKey = Convert.ToBase64String(new byte[64]), ServiceEndpoint = _server.Credentials.ServiceEndpoint
            };
            using (var provider = Provider(wrongKey))
            {
                Assert.Throws<WindowsAzureCloudProviderException>(() => provider.VerifyConnect());
            }

            using (var provider = Provider())
            {
                // A download from a container that does not exist must also surface as the
                // provider's exception type.
                Assert.Throws<WindowsAzureCloudProviderException>(() => provider.DownloadFile("missing", "a.bin", new MemoryStream(), FileLoadOption.Create, CancellationToken.None, null));
            }
        }
    }
}
