/*
 * Checks that ExtendedServiceBase sends the pre-shutdown control code to OnPreShutdown. A subclass
 * exposes OnCustomCommand and counts the calls.
 */
using Replay.Common.Implementation.ServiceExtension;
using Xunit;

namespace Replay.Common.Implementation.Tests.ServiceExtension
{
    public class ExtendedServiceBaseTests
    {
        private sealed class Service : ExtendedServiceBase
        {
            public int PreShutdowns;

            public void Command(int command) => OnCustomCommand(command);

            protected override void OnPreShutdown() => PreShutdowns++;
        }

        [Fact]
        public void PreShutdownControlReachesOnPreShutdown()
        {
            using (var service = new Service())
            {
                // Any code other than ServiceControlPreShutdown must leave the count at zero.
                service.Command(128);
                Assert.Equal(0, service.PreShutdowns);
                service.Command(ExtendedServiceBase.ServiceControlPreShutdown);
                Assert.Equal(1, service.PreShutdowns);
            }
        }
    }
}
