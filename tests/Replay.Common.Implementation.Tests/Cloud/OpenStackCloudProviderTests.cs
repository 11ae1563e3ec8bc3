using System;
using System.IO;
using System.Linq;
using System.Threading;
using Replay.Common.Contracts.Buffers;
using Replay.Common.Contracts.Cloud.Credentials;
using Replay.Common.Contracts.Cloud.OpenStack;
using Replay.Common.Implementation.Buffers;
using Replay.Common.Implementation.Cloud;
using Replay.Common.Implementation.Cloud.OpenStack;
using Replay.Common.Ioc;
using Xunit;

namespace Replay.Common.Implementation.Tests.Cloud
{
    public class OpenStackCloudProviderTests
    {
        /// <summary>
        /// Each call registers the buffer factory again in Container.Current before construction.
        /// The password defaults to "secret", and the failure case passes an empty one.
        /// </summary>
        private static OpenStackCloudProvider Provider(string password = "secret")
        {
            Container.Current.Register<ICircularBufferFactory>(() => new CircularBufferFactory());
            var credentials = new OpenStackCredentials { UserName = "demo", Password = password, TenantId = "t1", AuthUri = "http://127.0.0.1:5000/v2.0", DefaultRegion = "RegionOne" };
            var configuration = new OpenStackCloudConfiguration
            {
                ReadBufferSize = 64 * 1024, WriteBufferSize = 16 * 1024, MaxUploadThreads = 2, MaxDownloadThreads = 2,
                LargeObjectSegmentSize = 100 * 1024, MaxSegmentBufferCapacity = 2
            };
            return new OpenStackCloudProvider(credentials, configuration, false);
        }

        [Fact]
        public void ContainersFoldersFilesAndTransfers()
        {
            // 250 KiB exceeds the 100 KiB LargeObjectSegmentSize and spans 100 + 100 + 50 KiB.
            var data = AmazonCloudProviderTests.Data(250 * 1024);
            using (var provider = Provider())
            {
                provider.VerifyConnect();
                provider.CreateContainer("swift");
                Assert.True(provider.IsContainerExists("swift"));
                long uploaded = 0;
                provider.UploadFile("swift", new MemoryStream(data), "dir/sub/a.bin", FileLoadOption.Create, CancellationToken.None, n => Interlocked.Add(ref uploaded, (long)n));
                Assert.Equal(data.Length, Interlocked.Read(ref uploaded));
                provider.UploadFile("swift", new MemoryStream(new byte[10]), "dir/b.bin", FileLoadOption.Create, CancellationToken.None, null);

                // Only the file directly in "dir" is listed, not the nested one.
                Assert.Equal(new[] { "dir/b.bin" }, provider.ListFiles("swift", "dir"));
                // Folder names come back without a trailing slash here.
                Assert.Equal(new[] { "dir/sub" }, provider.ListFolders("swift", "dir"));
                Assert.True(provider.IsFolderExists("swift", "dir/sub"));
                Assert.Equal(data.Length + 10, provider.GetFolderSize("swift", "dir"));
                Assert.True(provider.IsFileExists("swift", "dir/b.bin"));
                // "dir/b" is a prefix of an existing name but is not a file itself.
                Assert.False(provider.IsFileExists("swift", "dir/b"));
                Assert.Equal(10, provider.GetFileSize("swift", "dir/b.bin"));

                long downloaded = 0;
                var output = new MemoryStream();
                provider.DownloadFile("swift", "dir/sub/a.bin", output, FileLoadOption.Create, CancellationToken.None, n => Interlocked.Add(ref downloaded, (long)n));
                Assert.Equal(data, output.ToArray());
                Assert.Equal(data.Length, Interlocked.Read(ref downloaded));

                long written = 0;
                using (var writer = provider.GetWriter("swift", "big.bin", CancellationToken.None, n => Interlocked.Add(ref written, (long)n)))
                {
                    writer.Write(data, 0, data.Length);
                }

                Assert.Equal(data.Length, Interlocked.Read(ref written));
                using (var reader = provider.GetReader("swift", "big.bin", CancellationToken.None))
                {
                    // This reads bytes 70000 to 169999, all inside the 256000-byte object.
                    reader.Position = 70000;
                    var part = new byte[100000];
                    int total = 0, count;
                    // Read may return fewer bytes than asked, so the loop keeps going until the
                    // buffer is full (asking for 0 bytes returns 0) or the stream ends.
                    while ((count = reader.Read(part, total, part.Length - total)) > 0)
                    {
                        total += count;
                    }

                    Assert.Equal(data.Skip(70000).Take(part.Length), part);
                }

                provider.CopyFile("swift", "big.bin", "swift", "dir/copy.bin");
                provider.DeleteFile("swift", "big.bin");
                provider.DeleteFolder("swift", "dir");
                Assert.Empty(provider.ListFiles("swift", string.Empty));
                provider.DeleteContainer("swift");
                Assert.False(provider.IsContainerExists("swift"));
            }

            using (var provider = Provider(string.Empty))
            {
                // With an empty password, the connection check must fail with the provider's own
                // exception.
                Assert.Throws<OpenStackCloudProviderException>(() => provider.VerifyConnect());
            }
        }
    }
}
