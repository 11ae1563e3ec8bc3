using System;
using Moq;
using Replay.Common.Contracts.WmiApi;
using Replay.Common.Contracts.WmiApi.Services;
using Replay.Common.Implementation.Firewall;
using Xunit;

namespace Replay.Common.Implementation.Tests.Firewall
{
    public class FirewallManagementTests
    {
        [Fact]
        public void RulesChangeOnlyWhileTheFirewallServiceRuns()
        {
            var wmi = new Mock<IWmiWrapper>();
            var factory = new Mock<IWmiWrapperFactory>();
            factory.Setup(f => f.Create()).Returns(wmi.Object);
            var firewall = new FirewallManagement(factory.Object);

            // Stopped or unknown: nothing is done and nothing fails.
            wmi.Setup(w => w.GetServiceInfo("mpssvc")).Returns(new ServiceInfo { Name = "mpssvc", State = State.Stopped });
            firewall.AddInboundRule("Agent", "/opt/agent.exe", "Agent port", 8006);
            wmi.Setup(w => w.GetServiceInfo("mpssvc")).Returns((ServiceInfo)null);
            firewall.RemoveInboundRule("Agent", 8006);

            // Running: the rules come from the HNetCfg.FwPolicy2 COM object, which exists on
            // Windows only (Mono: "Unmanaged activation is not supported").
            wmi.Setup(w => w.GetServiceInfo("mpssvc")).Returns(new ServiceInfo { Name = "mpssvc", State = State.Running });
            Assert.Throws<NotImplementedException>(() => firewall.AddInboundRule("Agent", "/opt/agent.exe", "Agent port", 8006));
            wmi.Verify(w => w.GetServiceInfo("mpssvc"), Times.Exactly(3));
        }
    }
}
