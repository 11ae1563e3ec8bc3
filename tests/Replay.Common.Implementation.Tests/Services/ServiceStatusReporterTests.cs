/*
 * Tests that a service status reporter passes service states to SetServiceStatus through a mocked
 * Win32 interface. The reports are checked by polling with a timeout rather than right after each
 * call, so the fake records each ServiceStatus under a lock. The first test drives the reporter
 * through start and stop and checks the sequence of distinct states and the fields every report
 * carries. The second test checks the InvalidOperationException messages for a zero service handle
 * and for a disposed reporter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Replay.Common.Contracts.Win32Api;
using Replay.Common.Contracts.Win32Api.NativeTypes;
using Replay.Common.Implementation.ServiceExtension;
using Replay.Common.Implementation.Services;
using Moq;
using Xunit;

namespace Replay.Common.Implementation.Tests.Services
{
    public class ServiceStatusReporterTests
    {
        /// <summary>
        /// Collects every ServiceStatus passed to SetServiceStatus and lets a test wait until a
        /// given state has been reported.
        /// </summary>
        private sealed class FakeWin32
        {
            public readonly List<ServiceStatus> Reported = new List<ServiceStatus>();
            public readonly Mock<IWin32> Mock = new Mock<IWin32>();

            public FakeWin32()
            {
                Mock.Setup(w => w.SetServiceStatus(It.IsAny<IntPtr>(), It.IsAny<ServiceStatus>()))
                    .Callback<IntPtr, ServiceStatus>((serviceHandle, serviceStatus) =>
                    {
                        // Every call must use handle 7, the one the tests give the reporter; a
                        // failing Assert here throws on whichever thread made the report.
                        Assert.Equal(new IntPtr(7), serviceHandle);
                        lock (Reported)
                            Reported.Add(serviceStatus);
                    });
            }

            public bool WaitFor(ServiceState state)
            {
                // Returns false if the state has not appeared within 5000 ms; it takes the same
                // lock as the callback, so the list is not read while a report is being added.
                return SpinWait.SpinUntil(() => { lock (Reported) return Reported.Any(s => s.CurrentState == state); }, 5000);
            }
        }

        [Fact]
        public void ReportsPendingStatesUntilTheFinalOne()
        {
            var win32 = new FakeWin32();
            using (var reporter = new ServiceStatusReporter(win32.Mock.Object, new IntPtr(7)))
            {
                reporter.OnServiceStarting();
                // StartPending is awaited before the next call, so the check at the end can expect
                // it in the recorded sequence.
                Assert.True(win32.WaitFor(ServiceState.StartPending));
                reporter.OnServiceStarted();
                reporter.OnServiceStopping();
                Assert.True(win32.WaitFor(ServiceState.StopPending));
                reporter.OnServiceStopped();
            }

            var states = win32.Reported.Select(s => s.CurrentState).ToList();
            // Consecutive repeats of a state are collapsed: for example StartPending,
            // StartPending, Running becomes StartPending, Running.
            var changes = states.Where((s, i) => i == 0 || states[i - 1] != s);
            Assert.Equal("StartPending Running StopPending Stopped", string.Join(" ", changes));
            // The expected accepted controls depend on whether the running system supports
            // pre-shutdown.
            var accepts = ExtendedServiceBase.IsPreShutdownSupported() ? ServiceAccepts.Stop | ServiceAccepts.PreShutdown : ServiceAccepts.Stop;
            Assert.All(win32.Reported, s => Assert.Equal(0x10, s.ServiceType));
            Assert.All(win32.Reported, s => Assert.Equal(accepts, s.ControlsAccepted));
        }

        [Fact]
        public void RefusesToPollWithoutAHandleOrAfterDispose()
        {
            using (var reporter = new ServiceStatusReporter(new FakeWin32().Mock.Object, IntPtr.Zero))
                Assert.Equal("The service handle is invalid.", Assert.Throws<InvalidOperationException>(() => reporter.OnServiceStarting()).Message);

            var disposed = new ServiceStatusReporter(new FakeWin32().Mock.Object, new IntPtr(7));
            disposed.Dispose();
            Assert.Equal("The object has been disposed.", Assert.Throws<InvalidOperationException>(() => disposed.OnServiceStopping()).Message);
        }
    }
}
