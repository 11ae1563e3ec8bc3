/*
 * Exercises NetworkScannerService with mocked Win32 and operating-system services, a vSphere lab
 * factory and bare mocks for service control, process running and status writing. One test runs
 * the full ScanNetwork where the firewall COM policy is absent and checks that nothing is changed.
 * Another calls the private ScanLan through reflection to follow one ARP device through the browse
 * list, the server-type lookup and the VMware probe. The last test checks the DNS helpers. xUnit
 * builds a new class instance for each test, so the mock fields start fresh every time.
 */
using System.Collections.Generic;
using System.Net;
using System.Reflection;
using Moq;
using Replay.Common.Contracts.NetworkScanner;
using Replay.Common.Contracts.OperatingSystem;
using Replay.Common.Contracts.Utilities.ProcessRunner;
using Replay.Common.Contracts.Utilities.StatusWriter;
using Replay.Common.Contracts.Win32Api;
using Replay.Common.Contracts.Win32Api.NativeTypes;
using Replay.Common.Contracts.WindowsServices;
using Replay.Common.Implementation.NetworkScanner;
using Replay.Common.Implementation.Tests.VSphere;
using VimApi;
using Xunit;

namespace Replay.Common.Implementation.Tests.NetworkScanner
{
    public class NetworkScannerServiceTests
    {
        private readonly Mock<IWin32> _win32 = new Mock<IWin32>();
        private readonly Mock<IOperatingSystemService> _operatingSystem = new Mock<IOperatingSystemService>();

        private NetworkScannerService Create()
        {
            // The last three dependencies are loose mocks, so any call on them returns default
            // values.
            return new NetworkScannerService(_win32.Object, _operatingSystem.Object, VSphereLab.Factory(),
                Mock.Of<IServiceControlManager>(), Mock.Of<IProcessRunnerFactory>(), Mock.Of<IStatusWriterFactory>());
        }

        [Fact]
        public void ScanWithoutTheWindowsFirewallGivesAnEmptyResultAndChangesNothing()
        {
            // The firewall's COM policy (HNetCfg.FwPolicy2) exists on Windows only: the scan ends empty
            // before any setting is changed, so none is restored.
            using (var scanner = Create())
            {
                Assert.Empty(scanner.ScanNetwork());
            }

            // Times.Never on both mocks shows that no firewall state or service start type was
            // touched.
            _operatingSystem.Verify(o => o.SetWindowsFirewallState(It.IsAny<WindowsFirewallState>()), Times.Never);
            _win32.Verify(w => w.ChangeWindowsServiceStartType(It.IsAny<string>(), It.IsAny<WindowsServiceStartType>()), Times.Never);
        }

        [Fact]
        public void BrowseListScanPingsTheArpDevicesAndProbesThemForVmware()
        {
            // The workgroup scan that ScanNetwork runs once discovery is on; the ARP table holds only
            // this machine's loopback address, which answers the ping and the vSphere probe.
            var loopback = IPAddress.Loopback;
            // The browse list and GetServerType are keyed on loopback's reverse-DNS name, so the
            // name is looked up at run time rather than written in.
            string name = Dns.GetHostEntry(loopback).HostName;
            // 0xFFFFFFFF asks for every server type. The browse entry carries the name
            // upper-cased, while GetServerType is set up with the name exactly as DNS returned it.
            _win32.Setup(w => w.GetServerInfo(null, (ServerType)0xFFFFFFFF)).Returns(new[]
            {
                new ServerInfo { ServerName = name.ToUpperInvariant(), Type = (uint)(ServerType.SvTypeServer | ServerType.SvTypePrintServer) }
            });
            // The ARP table holds a single device, which is why Assert.Single below expects
            // exactly one result.
            _win32.Setup(w => w.GetAllDevicesOnLAN()).Returns(new Dictionary<IPAddress, DeviceInfo> { { loopback, new DeviceInfo() } });
            _win32.Setup(w => w.GetServerType(name)).Returns(ServerType.SvTypeServer);
            VimInventory.Register("127.0.0.1", new VimInventory(false));
            try
            {
                using (var scanner = Create())
                {
                    // ScanLan is private, so it is found by name with instance and non-public
                    // flags; a rename would make this null and the test would fail.
                    var scanLan = typeof(NetworkScannerService).GetMethod("ScanLan", BindingFlags.Instance | BindingFlags.NonPublic);
                    var found = Assert.Single((ComputerInfoCollection)scanLan.Invoke(scanner, null));

                    Assert.Equal(loopback, found.IpAddress);
                    // HostName is expected to be the address text, not the DNS name used above.
                    Assert.Equal("127.0.0.1", found.HostName);
                    Assert.Equal(HypervisorType.VmWare, found.HypervisorType);
                    Assert.Equal(OsType.Server, found.OsType);
                    Assert.Equal(ServerOptions.IsLanManServerInstalled, found.ServerOptions);
                }
            }
            finally
            {
                VimInventory.Unregister("127.0.0.1");
            }
        }

        [Fact]
        public void DnsHelpersResolveLoopbackAndFallBackOnBadInput()
        {
            using (var scanner = Create())
            {
                // localhost may resolve to IPv4 or IPv6 first depending on the machine, so either
                // address is accepted.
                Assert.Contains(scanner.GetIpAddressByHostName("localhost"), new[] { "127.0.0.1", "::1" });
                // An empty host name gives an empty string rather than an exception.
                Assert.Equal(string.Empty, scanner.GetIpAddressByHostName(string.Empty));
                // The loopback name must contain no dot, so neither a dotted name nor an address
                // text is accepted.
                Assert.DoesNotContain(".", scanner.GetHostNameByIpAddress("127.0.0.1"));
                // Input that is not an address comes back unchanged.
                Assert.Equal("no-address", scanner.GetHostNameByIpAddress("no-address"));
            }
        }
    }
}
