/*
 * Tests that ServicesContainer.Start adds an unhandled-exception handler declared by SehHandler
 * and then starts the registered services in the order they were registered with it. Services are
 * built by the IoC container, and each test service appends its name to a shared static list when
 * initialized. A second container holding only a failing service shows that an exception from
 * Initialize comes out of Start.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Replay.Common.Diag.Exceptions;
using Replay.Common.Ioc;
using Replay.ServiceHost.Implementation.Services;
using Xunit;
using ServicesContainer = Replay.Common.Implementation.Services.ServicesContainer;

namespace Replay.Common.Implementation.Tests.Services
{
    public class ServicesContainerTests
    {
        /// <summary>
        /// Static and never cleared, so the exact order asserted below holds only while no other
        /// test starts these services.
        /// </summary>
        private static readonly List<string> Started = new List<string>();

        private sealed class FirstService : BaseService
        {
            public override void Initialize() => Started.Add("first");
        }

        private sealed class SecondService : BaseService
        {
            public override void Initialize() => Started.Add("second");
        }

        private sealed class FailingService : BaseService
        {
            public override void Initialize() => throw new TimeoutException("no start");
        }

        [Fact]
        public void StartRegistersTheUnhandledExceptionHandlerThenStartsTheServices()
        {
            var ioc = new Container();
            ioc.Register(() => new FirstService());
            ioc.Register(() => new SecondService());
            ioc.Register(() => new FailingService());
            var services = new ServicesContainer(ioc);
            // Registered in the reverse of the IoC registration order, so the assertion shows that
            // this container's order, not the IoC's, decides start order.
            services.Register<SecondService>();
            services.Register<FirstService>();

            services.Start();

            Assert.Equal(new[] { "second", "first" }, Started);
            // Reads the handlers by reflection: every private instance field of AppDomain typed
            // UnhandledExceptionEventHandler, taking each non-null delegate's invocation list.
            var handlers = typeof(AppDomain).GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
                .Where(f => f.FieldType == typeof(UnhandledExceptionEventHandler))
                .Select(f => (Delegate)f.GetValue(AppDomain.CurrentDomain)).Where(d => d != null)
                .SelectMany(d => d.GetInvocationList());
            Assert.Contains(handlers, h => h.Method.DeclaringType == typeof(SehHandler));

            // A fresh container over the same IoC container, holding only the service whose
            // Initialize throws.
            var failing = new ServicesContainer(ioc);
            failing.Register<FailingService>();
            // The TimeoutException reaches the caller itself, not wrapped.
            Assert.Equal("no start", Assert.Throws<TimeoutException>(() => failing.Start()).Message);
        }
    }
}
