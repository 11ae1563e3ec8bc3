/*
 * Checks how logins split into domain and user, how names and addresses are matched against this
 * machine, and how a listening TCP port is detected and passed over.
 */
using System;
using System.Net;
using System.Net.Sockets;
using Replay.Common.Contracts.AD;
using Replay.Common.Implementation.Utilities;
using Xunit;

namespace Replay.Common.Implementation.Tests.Utilities
{
    // Only loopback names and addresses are looked up or contacted.
    public class NetworkHelperTests
    {
        [Fact]
        public void ParsesLoginsAndRecognisesTheLocalHost()
        {
            INetworkHelper helper = new NetworkHelper();
            // A backslash puts the domain first, an at sign puts it after the user, and a bare
            // name leaves the domain empty.
            helper.ParseLogin(@"CORP\alice", out var domain, out var user);
            Assert.Equal(("CORP", "alice"), (domain, user));
            helper.ParseLogin("bob@corp.local", out domain, out user);
            Assert.Equal(("corp.local", "bob"), (domain, user));
            helper.ParseLogin("carol", out domain, out user);
            Assert.Equal(("", "carol"), (domain, user));

            Assert.True(helper.IsLocalHost("localhost"));
            Assert.True(helper.IsLocalHost(Environment.MachineName));
            Assert.True(helper.IsLocalHost("127.0.0.1"));
            Assert.True(NetworkHelper.IsLoopbackOrMachineName("::1"));
            Assert.False(NetworkHelper.IsLoopbackOrMachineName("10.1.2.3"));
            Assert.Contains(IPAddress.Loopback, NetworkHelper.GetLocalIPsStatic());
            Assert.Equal("127.0.0.1", NetworkHelper.GetIPAddress("localhost"));

            // Surrounding spaces are ignored and a name matches the address it resolves to; host
            // comparison ignores case, and an empty host does not match.
            Assert.True(NetworkHelper.AreSameAddresses(" localhost ", "127.0.0.1"));
            Assert.True(NetworkHelper.AreSameHost("127.0.0.1", "LOCALHOST"));
            Assert.False(NetworkHelper.AreSameHost("", "localhost"));

            // Any is true when at least one of the given addresses matches; IsSame compares the
            // node name without regard to case and rejects an unrelated address.
            var info = NetworkHelper.GetNetworkInfo(new Uri("http://localhost:8006/"), "node.corp.local");
            Assert.True(info.Any("10.1.2.3", "127.0.0.1"));
            Assert.True(info.IsSame("NODE.corp.local"));
            Assert.False(info.IsSame("10.1.2.3"));
        }

        [Fact]
        public void FindsAFreePortAndProbesIt()
        {
            // Port 0 lets the system pick a free port, read back from the local endpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            try
            {
                NetworkHelper.CheckHostAddress("127.0.0.1", port);
                // With that port taken, the next available port is a higher one.
                Assert.True(new NetworkHelper().GetNextAvailablePort((uint)port) > port);
            }
            finally
            {
                listener.Stop();
            }

            // Once the listener stops, probing the same port fails with a socket error.
            Assert.ThrowsAny<SocketException>(() => NetworkHelper.CheckHostAddress("127.0.0.1", port));
        }
    }
}
