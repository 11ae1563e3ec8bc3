/*
 * Checks that Ec2MetadataService builds an Ec2Metadata from the instance-metadata documents, and
 * that ContentLoader and CachedContentLoader fetch documents over HTTP. Instance fills an
 * in-memory DocumentLoader with one document per metadata address for a chosen zone. Read hands
 * that loader to a fresh service whose mocked configuration sets a three-second connection
 * timeout. The first two tests change or vary the documents to drive the service's field mapping,
 * region mapping and failure cases. The last test runs a loopback HttpListener on a background
 * thread and compares the exact sequence of requests it received.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Moq;
using Replay.Common.Contracts.Metadata.EC2;
using Replay.Common.Implementation.Metadata.EC2;
using Replay.ServiceHost.Contracts.Configuration;
using Xunit;

namespace Replay.Common.Implementation.Tests.Metadata
{
    public class Ec2MetadataTests
    {
        /// <summary>
        /// Every document key is this prefix plus a relative path, and lookups use Uri.AbsoluteUri,
        /// so the addresses the service requests must match these strings exactly, trailing slashes
        /// included.
        /// </summary>
        private const string Meta = "http://169.254.169.254/latest/meta-data/";

        /// <summary>
        /// Answers the instance-metadata addresses from the documents it holds; others fail as 404.
        /// </summary>
        private sealed class DocumentLoader : IContentLoader
        {
            /// <summary>
            /// Keyed by absolute address; tests add, replace or remove entries after Instance has
            /// filled it to simulate different hosts.
            /// </summary>
            public readonly Dictionary<string, string> Documents = new Dictionary<string, string>();
            /// <summary>
            /// Null until TryConnect runs, then the last timeout it was given, so a test can see
            /// which timeout the service passed on.
            /// </summary>
            public TimeSpan? ConnectTimeout;

            /// <summary>
            /// Only records the timeout and never throws, so every Read gets past the connection
            /// probe to the documents.
            /// </summary>
            public void TryConnect(Uri uri, TimeSpan timeout) => ConnectTimeout = timeout;

            public string LoadString(Uri uri) => Documents.TryGetValue(uri.AbsoluteUri, out var text)
                ? text : throw new WebException("404 " + uri, WebExceptionStatus.ProtocolError);

            /// <summary>
            /// Built on LoadString, so a missing address fails here with the same WebException.
            /// </summary>
            public byte[] LoadBlob(Uri uri) => Encoding.UTF8.GetBytes(LoadString(uri));
        }

        /// <summary>
        /// Only the availability zone varies between calls, which is what the region test relies
        /// on.
        /// </summary>
        private static DocumentLoader Instance(string zone)
        {
            // The one network interface listed under macs/; the VPC documents sit below this
            // folder.
            const string Mac = "network/interfaces/macs/0e:11/";
            var loader = new DocumentLoader();
            // Alternating relative path and content. The empty first path makes the root listing's
            // key the bare prefix. Listings separate entries with newlines, so security-groups
            // yields "web" and "ssh". block-device-mapping lists root without a document of its
            // own, yet the test expects only sda1 and sdf. public-keys/ answers "0=my-key", and
            // the key text sits at public-keys/0/openssh-key.
            var documents = new[]
            {
                "", "ami-id\ninstance-id\ninstance-type\nplacement/", "instance-id", "i-0abc", "ami-id", "ami-123", "instance-type", "m5.large",
                "placement/availability-zone", zone, "security-groups", "web\nssh", "network/interfaces/macs/", "0e:11/", Mac + "vpc-id", "vpc-1",
                Mac + "subnet-id", "subnet-1", Mac + "subnet-ipv4-cidr-block", "10.0.1.0/24", Mac + "vpc-ipv4-cidr-block", "10.0.0.0/16",
                Mac + "security-group-ids", "sg-1", "block-device-mapping/", "ami\nebs1\nroot", "block-device-mapping/ami", "sda1",
                "block-device-mapping/ebs1", "sdf", "public-keys/", "0=my-key", "public-keys/0/openssh-key", "ssh-rsa AAAA",
            };
            // Steps over pairs, so the array needs an even length or reading i + 1 runs past its
            // end.
            for (int i = 0; i < documents.Length; i += 2)
            {
                loader.Documents[Meta + documents[i]] = documents[i + 1];
            }

            return loader;
        }

        /// <summary>
        /// A new service per call, so nothing carries over between reads except the loader's
        /// documents; the mock answers every setting key with the same configuration.
        /// </summary>
        private static Ec2Metadata Read(IContentLoader loader)
        {
            var configuration = new Mock<IConfigurationService>();
            configuration.Setup(c => c.ReadSingleSettingOrDefault(It.IsAny<string>(), It.IsAny<Func<EC2MetadataConfiguration>>()))
                .Returns(new EC2MetadataConfiguration { ConnectionTimeout = TimeSpan.FromSeconds(3) });
            return new Ec2MetadataService(configuration.Object, loader).GetEc2Metadata();
        }

        [Fact]
        public void ReadsTheInstanceFromTheMetadataEndpoint()
        {
            var loader = Instance("eu-west-1b");
            var metadata = Read(loader);

            // The three seconds set in Read arriving here shows that the service takes the
            // connection timeout from its configuration.
            Assert.Equal(TimeSpan.FromSeconds(3), loader.ConnectTimeout);
            // UserData is expected to be null because no user-data document exists; the region and
            // its description come from the zone eu-west-1b.
            Assert.Equal(new object[] { "i-0abc", "ami-123", "m5.large", "eu-west-1b", EC2Region.EUWest1, "EU West (Ireland)", "my-key", null },
                new object[] { metadata.InstanceId, metadata.AmiId, metadata.InstanceType, metadata.Zone, metadata.Region,
                    metadata.RegionDescription, metadata.KeyPairName, metadata.UserData });
            // EncodedPublicKey is the base64 of the key text's UTF-8 bytes, so decoding it gives
            // back the openssh-key document.
            Assert.Equal("ssh-rsa AAAA", Encoding.UTF8.GetString(Convert.FromBase64String(metadata.EncodedPublicKey)));
            Assert.Equal(new[] { "web", "ssh" }, metadata.SecurityGroupIds.Select(g => g.Id));
            Assert.Equal(new[] { "sda1", "sdf" }, metadata.EbsVolumes.Select(v => v.Name));
            Assert.Equal(new[] { "vpc-1", "subnet-1", "10.0.1.0/24", "10.0.0.0/16", "sg-1" }, new[] { metadata.VpcInfo.VpcId,
                metadata.VpcInfo.SubnetId, metadata.VpcInfo.SubnetCidrBlock, metadata.VpcInfo.VpcCidrBlock, metadata.VpcInfo.SecurityGroupIds.Single().Id });

            // No EC2 instance: the listing lacks instance-id, or a required document is missing.
            loader.Documents[Meta] = "hostname";
            Assert.Null(Read(loader));
            // A fresh loader, because the previous one no longer lists instance-id.
            loader = Instance("eu-west-1b");
            // With everything else in place, losing only the security-groups document makes the
            // whole read come back null.
            loader.Documents.Remove(Meta + "security-groups");
            Assert.Null(Read(loader));
        }

        [Fact]
        public void RegionsAreToldApartByTheirNumberToo()
        {
            // us-east-1a maps to USEast1 but us-east-2a below maps to Unknown, so the region
            // number matters and not only the prefix; eu-west-3a against eu-west-1b shows the
            // same.
            Assert.Equal(EC2Region.USEast1, Read(Instance("us-east-1a")).Region);
            Assert.Equal(EC2Region.USGovWest1, Read(Instance("us-gov-west-1a")).Region);
            foreach (var zone in new[] { "us-east-2a", "us-west-2b", "eu-west-3a", "ap-southeast-2a", "eu-central-1a" })
            {
                var metadata = Read(Instance(zone));
                Assert.Equal(EC2Region.Unknown, metadata.Region);
                // Unmapped zones still produce metadata; only the region and its description fall
                // back.
                Assert.Equal("Unknown", metadata.RegionDescription);
            }
        }

        [Fact]
        public void ContentLoaderAndItsCacheWorkOverHttp()
        {
            // Binding port 0 lets the system choose a free port, which is read back from
            // LocalEndpoint; the probe is then stopped so HttpListener can take that port.
            int port;
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            // Method and path of each request in arrival order; locked because the server thread
            // appends while the test thread reads at the end.
            var hits = new List<string>();
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add($"http://127.0.0.1:{port}/");
                listener.Start();
                var server = new Thread(() =>
                {
                    try
                    {
                        // Runs until GetContext throws after the listener is stopped; IsBackground
                        // keeps this thread from holding the process open.
                        while (true)
                        {
                            var context = listener.GetContext();
                            lock (hits) hits.Add(context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath);
                            var body = Encoding.UTF8.GetBytes("i-0abc\u00e9");
                            context.Response.StatusCode = context.Request.Url.AbsolutePath == "/missing" ? 404 : 200;
                            context.Response.ContentLength64 = body.Length;
                            if (context.Request.HttpMethod != "HEAD") context.Response.OutputStream.Write(body, 0, body.Length);
                            context.Response.Close();
                        }
                    }
                    catch (Exception)
                    {
                        // The listener was stopped.
                    }
                }) { IsBackground = true };
                server.Start();
                var root = $"http://127.0.0.1:{port}/";

                var loader = new ContentLoader();
                // Issues HEAD /, the first recorded hit.
                loader.TryConnect(new Uri(root), TimeSpan.FromSeconds(5));
                Assert.Equal("i-0abc\u00e9", loader.LoadString(new Uri(root + "id")));
                // The 404 on HEAD /missing surfaces as a WebException with ProtocolError status.
                var notFound = Assert.Throws<WebException>(() => loader.TryConnect(new Uri(root + "missing"), TimeSpan.FromSeconds(5)));
                Assert.Equal(WebExceptionStatus.ProtocolError, notFound.Status);

                using (var cached = new CachedContentLoader(loader))
                {
                    // Of the two string loads only the first reaches the server, and likewise for
                    // the two blob loads, so four loads add just two GET /id hits below.
                    Assert.Equal("i-0abc\u00e9", cached.LoadString(new Uri(root + "id")));
                    Assert.Equal("i-0abc\u00e9", cached.LoadString(new Uri(root + "id")));
                    var blob = cached.LoadBlob(new Uri(root + "id"));
                    // The next load must still start with 'i', so changing a returned array must
                    // not change what the cache hands out later.
                    blob[0] = 0;
                    Assert.Equal((byte)'i', cached.LoadBlob(new Uri(root + "id"))[0]);
                    // Only one HEAD /missing is recorded for these two calls, so the second
                    // failure is served from the cache.
                    Assert.Throws<WebException>(() => cached.TryConnect(new Uri(root + "missing"), TimeSpan.FromSeconds(5)));
                    Assert.Throws<WebException>(() => cached.TryConnect(new Uri(root + "missing"), TimeSpan.FromSeconds(5)));
                    Assert.Equal(TimeSpan.FromMinutes(4), cached.CurrentSlidingExpiration);
                }

                // Three hits before the cache, then two GETs and one HEAD through it.
                Assert.Equal(new[] { "HEAD /", "GET /id", "HEAD /missing", "GET /id", "GET /id", "HEAD /missing" }, hits);
                listener.Stop();
            }

            // Nobody listens any more: the transport failure comes back as a WebException too.
            var refused = Assert.Throws<WebException>(() => new ContentLoader().TryConnect(new Uri($"http://127.0.0.1:{port}/"), TimeSpan.FromSeconds(5)));
            Assert.NotNull(refused.InnerException);
        }
    }
}
