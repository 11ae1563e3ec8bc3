using System;
using System.Runtime.Caching;
using Replay.Common.Contracts.Cache;

namespace Replay.Common.Implementation.Cache
{
    /// <summary>
    /// Represents cache policy factory.
    /// </summary>
    public class PolicyFactory : IPolicyFactory
    {
        /// <summary>
        /// Create cache policy.
        /// </summary>
        /// <typeparam name="T">Type of cached object.</typeparam>
        /// <param name="updateFunc">Function to refresh cache.</param>
        /// <param name="updatePeriod">Cache period.</param>
        /// <param name="monitorFactory">Change monitor factory.</param>
        /// <param name="comparingAction">Some action during changing cache.</param>
        /// <param name="resultAction">Some action during refreshing cache.</param>
        /// <returns>Instance of <see cref="CacheItemPolicy"/>.</returns>
        public CacheItemPolicy Create<T>(
            Func<T> updateFunc,
            TimeSpan updatePeriod,
            IMonitorFactory monitorFactory,
            Action<T, T> comparingAction = null,
            Action<Exception> resultAction = null)
        {
            // The fixed period is wrapped in a lambda that always returns the same value, so every
            // refresh uses the same interval, for example five minutes each time.
            return new Policy<T>(updateFunc, () => updatePeriod, monitorFactory, comparingAction, resultAction);
        }
        
        /// <summary>
        /// Create cache policy.
        /// </summary>
        /// <typeparam name="T">Type of cached object.</typeparam>
        /// <param name="updateFunc">Function to refresh cache.</param>
        /// <param name="updatePeriod">Cache period.</param>
        /// <param name="monitorFactory">Change monitor factory.</param>
        /// <param name="comparingAction">Some action during changing cache.</param>
        /// <param name="resultAction">Some action during refreshing cache.</param>
        /// <returns>Instance of <see cref="CacheItemPolicy"/>.</returns>
        public CacheItemPolicy Create<T>(
            Func<T> updateFunc,
            Func<TimeSpan> updatePeriod,
            IMonitorFactory monitorFactory,
            Action<T, T> comparingAction = null,
            Action<Exception> resultAction = null)
        {
            // The period function is called again each time the policy is rebuilt, so a changed
            // result applies from the next refresh on. For example, going from one minute to ten
            // minutes still waits out the current one-minute timer before the longer interval
            // takes effect.
            return new Policy<T>(updateFunc, updatePeriod, monitorFactory, comparingAction, resultAction);
        }
    }
}
