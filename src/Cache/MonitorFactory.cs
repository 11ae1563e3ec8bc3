using System;
using System.Runtime.Caching;
using Replay.Common.Contracts.Cache;

namespace Replay.Common.Implementation.Cache
{
    /// <summary>
    /// Represents monitor factory.
    /// </summary>
    public class MonitorFactory : IMonitorFactory
    {
        /// <summary>
        /// Create cache change monitor.
        /// </summary>
        /// <param name="updatePeriod">Cache period.</param>
        /// <returns>Instance of <see cref="ChangeMonitor"/>.</returns>
        public ChangeMonitor Create(TimeSpan updatePeriod) => new Monitor(updatePeriod);
    }
}
