using System;
using System.Runtime.Caching;

namespace Replay.Common.Contracts.Cache
{
    /// <summary>
    /// Makes a cache item policy that reloads its entry with updateFunc every period.
    /// </summary>
    public interface IPolicyFactory
    {
        CacheItemPolicy Create<T>(
            Func<T> updateFunc,
            TimeSpan updatePeriod,
            IMonitorFactory monitorFactory,
            Action<T, T> comparingAction = null,
            Action<Exception> resultAction = null);

        CacheItemPolicy Create<T>(
            Func<T> updateFunc,
            Func<TimeSpan> updatePeriod,
            IMonitorFactory monitorFactory,
            Action<T, T> comparingAction = null,
            Action<Exception> resultAction = null);
    }
}
