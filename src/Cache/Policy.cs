using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Caching;
using Replay.Common.Contracts.Cache;

namespace Replay.Common.Implementation.Cache
{
    /// <summary>
    /// Represents cache policy.
    /// </summary>
    /// <typeparam name="T">Type of cached object.</typeparam>
    public class Policy<T> : CacheItemPolicy
    {
        /// <summary>
        /// Function to refresh cache.
        /// </summary>
        private readonly Func<T> _updateFunction;
        
        /// <summary>
        /// Function to get cache period.
        /// </summary>
        private readonly Func<TimeSpan> _updatePeriod;
        
        /// <summary>
        /// Change monitor factory.
        /// </summary>
        private readonly IMonitorFactory _monitorFactory;
        
        /// <summary>
        /// Some action during changing cache.
        /// </summary>
        private readonly Action<T, T> _comparingAction;

        /// <summary>
        /// Some action during refreshing cache.
        /// </summary>
        private readonly Action<Exception> _resultAction;

        /// <summary>
        /// Initialize a new instance of policy.
        /// </summary>
        /// <param name="updateFunction">Function to refresh cache.</param>
        /// <param name="updatePeriod">Cache period.</param>
        /// <param name="monitorFactory">Change monitor factory.</param>
        /// <param name="comparingAction">Some action during changing cache.</param>
        /// <param name="resultAction">Some action during refreshing cache.</param>
        public Policy(Func<T> updateFunction, Func<TimeSpan> updatePeriod, IMonitorFactory monitorFactory, Action<T, T> comparingAction = null, Action<Exception> resultAction = null)
        {
            _updateFunction = updateFunction;
            _updatePeriod = updatePeriod;
            _monitorFactory = monitorFactory;
            _comparingAction = comparingAction;
            _resultAction = resultAction;
            // The period is read once here, so a Func that returns a new value only takes effect
            // when the next policy is built on refresh.
            ChangeMonitors.Add(_monitorFactory.Create(_updatePeriod()));
            // Use UpdateCallback instead of RemovedCallback so the entry can be replaced in place
            // and is never missing from the cache between reloads.
            UpdateCallback += OnRemoving;
        }

        /// <summary>
        /// React on item removing from cache.
        /// </summary>
        /// <param name="arguments">Arguments of removing.</param>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "It's ok.")]
        private void OnRemoving(CacheEntryUpdateArguments arguments)
        {
            T item;

            try
            {
                // If the reload throws, nothing after this runs: no success report and no
                // comparison.
                item = _updateFunction();

                // A null argument reports success; the catch block passes the exception instead.
                _resultAction?.Invoke(null);

                CompareCacheValues(arguments, item);
            }
            catch (Exception exception)
            {
                // On failure the previous value is kept, so readers keep seeing the last good
                // value.
                item = (T)arguments.Source.Get(arguments.Key);
                _resultAction?.Invoke(exception);
            }

            //Keep the cache going, with the current value
            arguments.UpdatedCacheItemPolicy = new Policy<T>(_updateFunction, _updatePeriod, _monitorFactory, _comparingAction, _resultAction);

            //Update the current value
            arguments.UpdatedCacheItem = new CacheItem(arguments.Key, item);
        }

        /// <summary>
        /// Calls the comparing action with (old, new) only when an action was given and the entry
        /// can still be read from the cache.
        /// </summary>
        private void CompareCacheValues(CacheEntryUpdateArguments arguments, T newValue)
        {
            if (_comparingAction == null)
            {
                return;
            }

            CacheItem currentItem = arguments.Source.GetCacheItem(arguments.Key);

            if (currentItem == null)
            {
                return;
            }

            var currentValue = currentItem.Value;
            _comparingAction.Invoke((T)currentValue, newValue);
        }
    }
}
