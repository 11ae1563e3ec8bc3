/*
 * Checks that ServiceHelper forwards restart and stop to IServiceControl with a five-minute wait
 * and force set. The fake control records each call as a string.
 */
using System;
using System.Collections.Generic;
using Replay.Common.Implementation.Diagnostics;
using Replay.Common.Implementation.ServiceProcesses;
using Xunit;

namespace Replay.Common.Implementation.Tests.Diagnostics
{
    public class ServiceHelperTests
    {
        private sealed class FakeServiceControl : IServiceControl
        {
            public readonly List<string> Calls = new List<string>();

            public void RestartService(string serviceName, TimeSpan waitTimeout, bool force) => Calls.Add($"restart {serviceName} {waitTimeout} {force}");

            public void StopService(string serviceName, TimeSpan waitTimeout, bool force) => Calls.Add($"stop {serviceName} {waitTimeout} {force}");
        }

        [Fact]
        public void RestartsAndStopsWithForceAfterFiveMinutes()
        {
            var control = new FakeServiceControl();
            var helper = new ServiceHelper(control);
            helper.RestartService("Agent");
            helper.StopService("Agent");
            // TimeSpan.FromMinutes(5) prints as 00:05:00, and the bool prints as True.
            Assert.Equal(new[] { "restart Agent 00:05:00 True", "stop Agent 00:05:00 True" }, control.Calls);
        }
    }
}
