/*
 * Keeps one network-scan result in the default MemoryCache under a fixed key, and scans on demand
 * when no entry is there. Scans run as tasks on a scheduler capped at the processor count, and
 * callers block on the result. The shared _scanningTask field lets a caller that arrives during a
 * scan wait on that scan instead of starting another. StartCaching turns on rescanning in the
 * cache-policy callback, and StopCaching turns it off so the callback reuses the cached entry.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Caching;
using Replay.Common.Contracts.Cache;
using Replay.Common.Contracts.NetworkScanner;
using Replay.Logging;
using Replay.ServiceHost.Contracts;
using Replay.ServiceHost.Implementation.Services;
using System.Threading;
using System.Threading.Tasks;
using System.Threading.Tasks.Schedulers;
using Replay.Common.Implementation.Cache;


namespace Replay.Common.Implementation.NetworkScanner
{
    /// <summary>
    /// <see cref="INetworkScannerCacheService"/> is a service which is responsible for updating network scanning result in memory cache.
    /// It runs network scanning asyncronously and updates memory cache when it's completed.
    /// </summary>
    public class NetworkScannerCacheService : BaseService, INetworkScannerCacheService
    {

        private readonly IPolicyFactory _policyFactory;
        private readonly INetworkScannerService _networkScannerService;

        /// <summary>
        /// The scan in flight, or null. StartScanning creates it and resets it to null once its
        /// result has been read, whether the scan succeeded or failed.
        /// </summary>
        private Task<ComputerInfoCollection> _scanningTask;
        private readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        /// <summary>
        /// At most Environment.ProcessorCount tasks from this factory run at once, for example
        /// eight on an eight-core machine. Both StartCaching's background task and the scan it
        /// starts are queued here.
        /// </summary>
        private readonly TaskFactory<ComputerInfoCollection> _taskFactory = new TaskFactory<ComputerInfoCollection>(CancellationToken.None, TaskCreationOptions.PreferFairness, TaskContinuationOptions.None, new LimitedConcurrencyLevelTaskScheduler(Environment.ProcessorCount));
        private bool _isCacheUpdateEnabled = false;

        private const string NetworkScanningCacheEntryKey = "NetworkScanningResult";
        /// <summary>
        /// Cache update interval is 10 minutes
        /// </summary>
        private const int CacheUpdatePeriodInMinutes = 10;

        /// <summary>
        /// .ctor
        /// </summary>
        public NetworkScannerCacheService(INetworkScannerService networkScannerService, IPolicyFactory policyFactory)
        {
            _networkScannerService = networkScannerService;
            _policyFactory = policyFactory;
        }

        #region INetworkScannerCacheService methods

        /// <inheritdoc/>
        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "NetworkScannerService", Justification = "This is service's name")]
        public ComputerInfoCollection CachedNetworkScanningResult
        {
            get
            {
                _logger.Debug("{0}. Try to get cached value...", GetType().Name);
                // Get yields null when nothing is stored under the key, and the cast keeps it
                // null.
                var networkScanningCacheEntry = (NetworkScanningCacheEntry)MemoryCache.Default.Get(NetworkScanningCacheEntryKey);
                if (networkScanningCacheEntry == null)
                {
                    _logger.Debug("NetworkScannerService has not completed scanning yet...");
                    networkScanningCacheEntry = StartScanning();
                    // This entry is stored even when ComputersInfo is null, which
                    // UpdateNetworkScanningCache skips. A later read then finds an entry and
                    // returns null instead of scanning again.
                    MemoryCache.Default.Set(NetworkScanningCacheEntryKey, networkScanningCacheEntry, CreateCacheItemPolicyForScannerService());    
                    return networkScanningCacheEntry.ComputersInfo;
                }

                return networkScanningCacheEntry.ComputersInfo;
            }
        }

        /// <inheritdoc/>
        public void StopCaching()
        {
            _isCacheUpdateEnabled = false;
            _logger.Debug("{0} stops caching...", GetType().Name);
        }

        /// <inheritdoc/>
        public void StartCaching()
        {
            _logger.Debug("{0} starts caching...", GetType().Name);
            _isCacheUpdateEnabled = true;

            if (_scanningTask == null)
            {
                // The returned task is not kept, because StartScanning assigns _scanningTask
                // itself. StartCaching returns without waiting.
                _taskFactory.StartNew(() => StartScanning().ComputersInfo);
            }
        }

        /// <summary>
        /// Performs scanning of local subnets and hosts which are in connected trusted domains.
        /// </summary>
        /// <returns>Instance of <see cref="NetworkScanningCacheEntry"/></returns>
        public NetworkScanningCacheEntry StartScanning()
        {
            if (_scanningTask == null)
            {
                _scanningTask = _taskFactory.StartNew(() =>_networkScannerService.ScanNetwork());
            }

            NetworkScanningCacheEntry networkScanningCacheEntry;
            try
            {
                // Result blocks until the scan ends and rethrows a failure wrapped in an
                // AggregateException.
                networkScanningCacheEntry = new NetworkScanningCacheEntry {ComputersInfo = _scanningTask.Result};
            }
            finally
            {
                // This is cleared on success and failure alike, so the next call launches a fresh
                // scan rather than reusing a finished or faulted task.
                _scanningTask = null;
            }
            UpdateNetworkScanningCache(networkScanningCacheEntry);

            return networkScanningCacheEntry;
        }

        #endregion 

        /// <inheritdoc/>
        protected override void Dispose(bool disposing)
        {
            base.Dispose(disposing);
        }

        #region Private
        private void UpdateNetworkScanningCache(NetworkScanningCacheEntry networkScanningCacheEntry)
        {
            // A null result leaves any existing cache entry untouched.
            if (networkScanningCacheEntry.ComputersInfo != null)
            {
                MemoryCache.Default.Set(NetworkScanningCacheEntryKey, networkScanningCacheEntry, CreateCacheItemPolicyForScannerService());   
            }
        }

        private CacheItemPolicy CreateCacheItemPolicyForScannerService()
        {
            // With caching disabled, this callback returns whatever is cached under the key.
            // Otherwise it runs a new blocking scan, which also writes its result to the cache.
            var getCacheItem = new Func<NetworkScanningCacheEntry>(() =>
            {
                if (!_isCacheUpdateEnabled)
                {
                    return (NetworkScanningCacheEntry) MemoryCache.Default.Get(NetworkScanningCacheEntryKey);
                }

                return StartScanning();
            });

            // Each call builds a fresh policy, with its own callback, the ten-minute period and a
            // new MonitorFactory.
            return _policyFactory.Create(getCacheItem, TimeSpan.FromMinutes(CacheUpdatePeriodInMinutes), new MonitorFactory());
        }
        #endregion
    }
}
