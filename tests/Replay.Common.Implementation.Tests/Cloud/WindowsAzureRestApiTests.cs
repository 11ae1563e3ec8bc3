/*
 * Drives the classic management REST wrapper through a Moq executor that answers three fixed URIs
 * with canned service XML. It checks how role sizes are flagged against a location's offer, the
 * subscription's free cores and the storage tier. The parsers are then run on the same XML
 * directly, and the real request executor is tested against a local HttpListener that echoes back
 * what it received.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Moq;
using Replay.Common.Contracts.Cloud.WindowsAzure.RestApi;
using Replay.Common.Contracts.Cloud.WindowsAzure.RestApi.CloudServiceManagement;
using Replay.Common.Contracts.Cloud.WindowsAzure.RestApi.Errors;
using Replay.Common.Implementation.Cloud.WindowsAzure.RestApi;
using Replay.Common.Implementation.Cloud.WindowsAzure.RestApi.CloudServiceManagement;
using Replay.Common.Implementation.Cloud.WindowsAzure.RestApi.Errors;
using Xunit;

namespace Replay.Common.Implementation.Tests.Cloud
{
    /// <summary>
    /// The classic management REST calls over an executor that answers with the service's XML.
    /// </summary>
    public class WindowsAzureRestApiTests
    {
        /// <summary>
        /// Every canned document declares this default namespace, as the service's own answers do.
        /// </summary>
        private const string Ns = "xmlns=\"http://schemas.microsoft.com/windowsazure\"";

        /// <summary>
        /// West Europe offers Small and Standard_DS3, and East US offers only Standard_D14, so D14
        /// is missing from the location under test.
        /// </summary>
        private static readonly string Locations = $"<Locations {Ns}>" +
            "<Location><Name>West Europe</Name><ComputeCapabilities><VirtualMachinesRoleSizes><RoleSize>Small</RoleSize><RoleSize>Standard_DS3</RoleSize></VirtualMachinesRoleSizes></ComputeCapabilities></Location>" +
            "<Location><Name>East US</Name><ComputeCapabilities><VirtualMachinesRoleSizes><RoleSize>Standard_D14</RoleSize></VirtualMachinesRoleSizes></ComputeCapabilities></Location></Locations>";

        private static readonly string RoleSizes = $"<RoleSizes {Ns}>" + Size("Small", 1, true) + Size("Standard_DS3", 4, true) + Size("Standard_D14", 16, true) + Size("WebOnly", 2, false) + "</RoleSizes>";

        /// <summary>
        /// 20 allowed cores minus 12 in use leaves 8 free, which is the figure the flags are judged
        /// against.
        /// </summary>
        private static readonly string Subscription = $"<Subscription {Ns}><MaxCoreCount>20</MaxCoreCount><CurrentCoreCount>12</CurrentCoreCount><MaxHostedServices>6</MaxHostedServices><CurrentHostedServices>2</CurrentHostedServices></Subscription>";

        private static string Size(string name, int cores, bool vm)
        {
            return $"<RoleSize><Name>{name}</Name><Cores>{cores}</Cores><MemoryInMb>{cores * 1792}</MemoryInMb><SupportedByWebWorkerRoles>true</SupportedByWebWorkerRoles>" +
                $"<SupportedByVirtualMachines>{vm.ToString().ToLowerInvariant()}</SupportedByVirtualMachines><MaxDataDiskCount>{cores * 2}</MaxDataDiskCount></RoleSize>";
        }

        /// <summary>
        /// Each call builds a fresh mock keyed on exact URIs under "sub-1". When
        /// subscriptionAnswerError is set, only the subscription request fails, and that is enough
        /// to make role-size listing throw.
        /// </summary>
        private static WindowsAzureRestApiWrapper Wrapper(string subscriptionAnswerError = null)
        {
            var executor = new Mock<IWindowsAzureRestApiRequestExecutor>();
            executor.Setup(e => e.ExecuteGetRequest(new Uri("https://management.core.windows.net/sub-1/locations"))).Returns(new WindowsAzureRestApiResponse { XmlResponseContent = Locations });
            executor.Setup(e => e.ExecuteGetRequest(new Uri("https://management.core.windows.net/sub-1/rolesizes"))).Returns(new WindowsAzureRestApiResponse { XmlResponseContent = RoleSizes });
            executor.Setup(e => e.ExecuteGetRequest(new Uri("https://management.core.windows.net/sub-1"))).Returns(new WindowsAzureRestApiResponse { XmlResponseContent = Subscription, Error = subscriptionAnswerError });
            return new WindowsAzureRestApiWrapper(executor.Object, "sub-1");
        }

        [Fact]
        public void RoleSizesAreFlaggedByLocationCoresAndStorage()
        {
            var sizes = Wrapper().ListVirtualMachineRoleSizes("West Europe");

            // 8 cores are free; DS sizes are for premium storage; D14 is not offered in the location.
            Assert.Equal(new[] { "Small", "Standard_DS3", "Standard_D14" }, sizes.Select(s => s.Name));
            // Small needs 1 of the 8 free cores and is offered, so it has no flags. D14 needs 16 >
            // 8 cores, which gives LimitedCapacity, and West Europe does not list it, which adds
            // NotAvailableInLocation.
            Assert.Equal(new[] { VirtualMachineSizeAvailabilityFlags.None, VirtualMachineSizeAvailabilityFlags.HighPerformanceStorage,
                VirtualMachineSizeAvailabilityFlags.LimitedCapacity | VirtualMachineSizeAvailabilityFlags.NotAvailableInLocation }, sizes.Select(s => s.VirtualMachineSizeAvailabilityFlags).ToArray());
            Assert.Equal(new[] { 1u, 4u, 16u }, sizes.Select(s => s.NumberOfCores));
            Assert.Equal(28672ul, sizes[2].AvailableMemoryInMegabytes);
            Assert.Equal(32u, sizes[2].NumberOfDataDisks);

            // A location the subscription does not offer has none of the sizes.
            Assert.All(Wrapper().ListVirtualMachineRoleSizes("Mars"), s => Assert.True(s.VirtualMachineSizeAvailabilityFlags.HasFlag(VirtualMachineSizeAvailabilityFlags.NotAvailableInLocation)));

            var usage = Wrapper().GetAzureSubscriptionUsageInfo();
            // AvailableCoreCount is derived as 20 − 12 = 8, and the cloud-service counts come from
            // the hosted-services elements.
            Assert.Equal(new[] { 20, 12, 8, 6, 2 }, new[] { usage.MaxCoreCount, usage.CurrentCoreCount, usage.AvailableCoreCount, usage.MaxCloudServices, usage.CurrentCloudServices });

            var error = $"<Error {Ns}><Code>ForbiddenError</Code><Message>The server failed to authenticate the request.</Message></Error>";
            // The failing subscription answer surfaces as this exception, and its message is the
            // Message element of the error XML.
            var failure = Assert.Throws<WindowsAzureRequestExecutionFailedException>(() => Wrapper(error).ListVirtualMachineRoleSizes("West Europe"));
            Assert.Equal("The server failed to authenticate the request.", failure.Message);
        }

        [Fact]
        public void ParsersReadTheManagementXml()
        {
            var locations = WindowsAzureResourceLocationsParser.Parse(Locations).ToList();
            Assert.Equal(new[] { "West Europe", "East US" }, locations.Select(l => l.Name));
            Assert.Equal(new[] { "Standard_D14" }, locations[1].VirtualMachinesRoleSizes);
            // Empty or null input gives an empty sequence, or an object with zero counts, rather
            // than an exception.
            Assert.Empty(WindowsAzureResourceLocationsParser.Parse(string.Empty));
            Assert.Empty(WindowsAzureVirtualMachineSizeMetadataParser.Parse(null));
            Assert.Equal(0, WindowsAzureSubscriptionInfoParser.Parse(string.Empty).MaxCoreCount);

            var notFound = WindowsAzureErrorResponseParser.Parse($"<Error {Ns}><Code>ResourceNotFound</Code><Message>No deployments were found.</Message></Error>");
            Assert.Equal(WindowsAzureErrorCode.ResourceNotFound, notFound.ErrorCode);
            Assert.Equal("No deployments were found.", notFound.ErrorMessage);
            // A code the enum does not know, such as "Busy", maps to NotExtracted instead of
            // failing.
            Assert.Equal(WindowsAzureErrorCode.NotExtracted, WindowsAzureErrorResponseParser.Parse($"<Error {Ns}><Code>Busy</Code><Message>m</Message></Error>").ErrorCode);
        }

        [Fact]
        public void ExecutorSendsVersionedRequestsAndKeepsErrorBodies()
        {
            // Binding to port 0 makes the OS pick a free port. The listener is stopped again so
            // that HttpListener can take the same port number.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            var server = Task.Run(() =>
            {
                // The server answers exactly two requests, one GET and one POST. It echoes the
                // method, the x-ms-version header and the body, so the assertions can see what the
                // executor sent.
                for (int i = 0; i < 2; i++)
                {
                    var context = listener.GetContext();
                    string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    // POST gets 400 and GET gets 200, so the two responses cover both the success
                    // path and the error path.
                    context.Response.StatusCode = context.Request.HttpMethod == "POST" ? 400 : 200;
                    var answer = Encoding.UTF8.GetBytes($"<{context.Request.HttpMethod} version=\"{context.Request.Headers["x-ms-version"]}\">{body}</{context.Request.HttpMethod}>");
                    context.Response.OutputStream.Write(answer, 0, answer.Length);
                    context.Response.Close();
                }
            });
            try
            {
                var executor = new WindowsAzureRestApiRequestExecutorFactory().Create(new X509Certificate2());
                var get = executor.ExecuteGetRequest(new Uri($"http://127.0.0.1:{port}/sub"));
                // The echo shows that the executor adds the version header even to a bodiless GET.
                Assert.Equal("<GET version=\"2015-04-01\"></GET>", get.XmlResponseContent);
                Assert.Null(get.Error);
                var post = executor.ExecutePostRequest(new Uri($"http://127.0.0.1:{port}/sub/services"), new XDocument(new XElement("Create", new XElement("Name", "a"))));
                // A non-success status puts the body into Error and leaves XmlResponseContent
                // null. The posted document was written with a UTF-8 XML declaration.
                Assert.Equal("<POST version=\"2015-04-01\"><?xml version=\"1.0\" encoding=\"utf-8\"?><Create><Name>a</Name></Create></POST>", post.Error);
                Assert.Null(post.XmlResponseContent);
                // Waiting joins the server loop, so an exception thrown inside it fails the test.
                server.Wait();
            }
            finally
            {
                // Closing the listener in finally frees the port even when an assertion fails.
                listener.Close();
            }
        }
    }
}
