using System;
using System.Runtime.Caching;

namespace Replay.Common.Contracts.Cache
{
    /// <summary>
    /// Makes the change monitor that expires a cache entry after each update period.
    /// </summary>
    public interface IMonitorFactory
    {
        ChangeMonitor Create(TimeSpan updatePeriod);
    }
}
