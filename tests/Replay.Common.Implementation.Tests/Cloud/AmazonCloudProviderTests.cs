/*
 * Runs AmazonCloudProvider against a local S3 server shared by all tests of the class through the
 * xUnit class fixture. The tests cover containers, folders and files, uploads and downloads with
 * progress, appending downloads, ranged reads, multipart writes, cancellation and the error type.
 * Each test deletes what it makes, so the next one starts with an empty account.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Replay.Common.Contracts.Cloud.Amazon;
using Replay.Common.Contracts.Cloud.Credentials;
using Replay.Common.Implementation.Cloud;
using Replay.Common.Implementation.Cloud.Amazon;
using Xunit;

namespace Replay.Common.Implementation.Tests.Cloud
{
    /// <summary>
    /// xUnit builds one S3Server for the whole class and passes it to every test instance.
    /// </summary>
    public class AmazonCloudProviderTests : IClassFixture<S3Server>
    {
        private readonly S3Server _server;

        public AmazonCloudProviderTests(S3Server server)
        {
            _server = server;
        }

        /// <summary>
        /// The default key id is the server's account; any other value yields credentials the
        /// server rejects.
        /// </summary>
        private AmazonCloudProvider Provider(string keyId = "S3RVER")
        {
            var credentials = new AmazonCredentials { AccountName = keyId, AccountKey = "S3RVER", ServiceEndpoint = _server.Endpoint };
            var configuration = new AmazonCloudConfiguration
            {
                ReadBufferSize = 256 * 1024, WriteBufferSize = 64 * 1024, MountBufferSize = 1024 * 1024,
                MaxUploadThreads = 2, MaxDownloadThreads = 4, RequestTimeout = TimeSpan.FromSeconds(10)
            };
            return new AmazonCloudProvider(credentials, configuration, null, false);
        }

        /// <summary>
        /// The generator is seeded by the length, so the same length gives the same bytes in every
        /// run.
        /// </summary>
        internal static byte[] Data(int length)
        {
            var data = new byte[length];
            new Random(length).NextBytes(data);
            return data;
        }

        [Fact]
        public void BucketsFoldersFilesAndTransfers()
        {
            // 300 KiB is more than the 256 KiB read buffer set above.
            var data = Data(300 * 1024);
            using (var provider = Provider())
            {
                // Each test leaves no bucket behind, so the account starts empty.
                Assert.Empty(provider.ListContainers());
                Assert.False(provider.IsContainerExists("jobs"));
                provider.CreateContainer("jobs");
                Assert.Contains("jobs", provider.ListContainers());
                Assert.True(provider.IsContainerExists("jobs"));

                ulong uploaded = 0;
                // The progress callback gets byte counts that add up to the whole 307200-byte
                // stream.
                provider.UploadFile("jobs", new MemoryStream(data), "dir/sub/a.bin", FileLoadOption.Create, CancellationToken.None, n => uploaded += n);
                Assert.Equal((ulong)data.Length, uploaded);
                provider.UploadFile("jobs", new MemoryStream(new byte[10]), "dir/b.bin", FileLoadOption.Create, CancellationToken.None, null);
                // A token that is already cancelled makes the upload throw
                // OperationCanceledException.
                Assert.Throws<OperationCanceledException>(() => provider.UploadFile("jobs", new MemoryStream(data), "c.bin", FileLoadOption.Create, new CancellationToken(true), null));

                // S3.IO names keys with Windows separators.
                Assert.Equal(new[] { @"dir\b.bin" }, provider.ListFiles("jobs", "dir"));
                // ListFiles returns only the files directly in "dir", while ListFolders returns
                // the subfolder with a trailing separator.
                Assert.Equal(new[] { @"dir\sub\" }, provider.ListFolders("jobs", "dir"));
                Assert.True(provider.IsFolderExists("jobs", "dir"));
                // The folder size counts nested files too: 307200 + 10 = 307210 bytes.
                Assert.Equal(data.Length + 10, provider.GetFolderSize("jobs", "dir"));
                Assert.True(provider.IsFileExists("jobs", "dir/b.bin"));
                Assert.False(provider.IsFileExists("jobs", "dir/c.bin"));

                // An appending download goes on after the bytes the output holds; a new one starts over.
                var output = new MemoryStream();
                // The output already holds the first 100 bytes of the file.
                output.Write(data, 0, 100);
                ulong downloaded = 0;
                provider.DownloadFile("jobs", "dir/sub/a.bin", output, FileLoadOption.OpenOrCreateAndAppend, CancellationToken.None, n => downloaded += n);
                Assert.Equal(data, output.ToArray());
                // Only the missing 307100 bytes are downloaded and reported as progress.
                Assert.Equal((ulong)data.Length - 100, downloaded);
                // With Create the download starts over at the beginning, so the stream holds the
                // file once and not twice.
                provider.DownloadFile("jobs", "dir/sub/a.bin", output, FileLoadOption.Create, CancellationToken.None, null);
                Assert.Equal(data, output.ToArray());

                using (var reader = provider.GetReader("jobs", "dir/sub/a.bin", CancellationToken.None))
                {
                    // A ranged read: 5000 bytes starting at offset 1000.
                    reader.Seek(1000, SeekOrigin.Begin);
                    var part = new byte[5000];
                    Assert.Equal(part.Length, reader.Read(part, 0, part.Length));
                    Assert.Equal(data.Skip(1000).Take(5000), part);
                    // Setting Position back to 0 lets CopyTo read the whole object again.
                    reader.Position = 0;
                    var all = new MemoryStream();
                    reader.CopyTo(all);
                    Assert.Equal(data, all.ToArray());
                }

                provider.CopyFile("jobs", "dir/b.bin", "jobs", "copy.bin");
                Assert.Equal(10, provider.GetFileSize("jobs", "copy.bin"));
                provider.DeleteFile("jobs", "copy.bin");
                // Deleting "dir" removes the nested file as well, so the container lists no files
                // afterwards.
                provider.DeleteFolder("jobs", "dir");
                Assert.Empty(provider.ListFiles("jobs", string.Empty));
                provider.DeleteContainer("jobs");
                Assert.False(provider.IsContainerExists("jobs"));
            }
        }

        [Fact]
        public void WriterUploadsInParts()
        {
            // 6 MiB + 5 = 6291461 bytes, far more than the 64 KiB write buffer.
            var data = Data(6 * 1024 * 1024 + 5);
            using (var provider = Provider())
            {
                provider.CreateContainer("parts");
                long progress = 0;
                // Two upload threads may report progress at the same time, so the total is kept
                // with Interlocked.
                using (var writer = provider.GetWriter("parts", "big.bin", CancellationToken.None, n => Interlocked.Add(ref progress, (long)n)))
                {
                    writer.Write(data, 0, 1000);
                    // The data goes in as two writes of uneven size.
                    writer.Write(data, 1000, data.Length - 1000);
                }

                // Once the writer is disposed, the progress reported equals the whole length.
                Assert.Equal(data.Length, Interlocked.Read(ref progress));
                var output = new MemoryStream();
                provider.DownloadFile("parts", "big.bin", output, FileLoadOption.Create, CancellationToken.None, null);
                Assert.Equal(data, output.ToArray());

                var cancellation = new CancellationTokenSource();
                var cancelled = provider.GetWriter("parts", "cancelled.bin", cancellation.Token);
                cancellation.Cancel();
                // The writer was opened before the cancel, and its first Write after the cancel
                // throws.
                Assert.Throws<OperationCanceledException>(() => cancelled.Write(data, 0, 10));
                // A cancelled write leaves no object behind.
                Assert.False(provider.IsFileExists("parts", "cancelled.bin"));
                provider.DeleteFile("parts", "big.bin");
                provider.DeleteContainer("parts");
            }
        }

        [Fact]
        public void FailuresComeAsProviderException()
        {
            using (var provider = Provider("wrong"))
            {
                // The server turns down the unknown key, and the provider reports this as its own
                // exception type.
                Assert.Throws<AmazonCloudProviderException>(() => provider.VerifyConnect());
            }

            using (var provider = Provider())
            {
                // A download from a bucket that doesn't exist fails with the same provider
                // exception.
                Assert.Throws<AmazonCloudProviderException>(() => provider.DownloadFile("missing", "a.bin", new MemoryStream(), FileLoadOption.Create, CancellationToken.None, null));
            }
        }
    }
}
