/*
 * Serves a cached collection of disk summaries built from the storage objects provider and kept in
 * the process-wide MemoryCache under one fixed key. The first call to GetMsftDisksSummary starts a
 * one-time background task that initializes the base service and fills the cache. That call and
 * later ones wait for the task, then read the entry under _updateLock and rebuild it if it is
 * missing. ForceMsftDisksUpdate drops the entry and rebuilds it, and Dispose removes the entry and
 * waits for any pending initialization.
 */
namespace Replay.Common.Implementation.Storage.StorageMsftWmi
{
    using Replay.Common.Contracts.Storage;
    using Replay.Common.Contracts.Metadata;
    using Replay.Common.Implementation.OperatingSystem;

    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Runtime.Caching;
    using System.Threading.Tasks;

    using Replay.Common.Contracts.Cache;
    using Replay.ServiceHost.Contracts.Configuration;
    using Replay.ServiceHost.Implementation.Services;
    using Replay.Logging;

    /// <summary>
    /// metadata cache for the Appliance
    /// </summary>
    public class MsftStorageMetadataService : ConfigurableService<MetadataServiceConfiguration>, IMsftStorageMetadataService
    {
        /// <summary>
        /// The name of the configuration of this service.
        /// </summary>
        public const string ApplianceMetadataConfigurationName = "MsftStorageMetadataCacheService";

        /// <summary>
        /// key to the cache entry
        /// </summary>
        private const string MsftDiskMetadataCacheKey = "MsftDiskMetadata";

        private readonly IPolicyFactory _policyFactory;

        private readonly IMonitorFactory _monitorFactory;

        /// <summary>
        /// Serializes the reads and rebuilds of the cache entry that go through GetMsftDisksSummary
        /// and ForceMsftDisksUpdate; the helpers named ThreadUnsafe take no lock of their own.
        /// </summary>
        private readonly object _updateLock = new object();

        private readonly IMsftStorageObjectsProvider _msftStorageObjectsProvider;

        private Task _initializationTask = null;

        private readonly object _initializeLock = new object();

        private static readonly ILogger Logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// creates a new instance of the metadata service
        /// </summary>
        /// <param name="configurationService">dependency on the configuration</param>
        /// <param name="policyFactory">dependency on policies</param>
        /// <param name="monitorFactory">dependency on monitors</param>
        /// <param name="storageObjectsProviderFactory">the msft storage objects provider</param>
        public MsftStorageMetadataService(
            IConfigurationService configurationService,
            IPolicyFactory policyFactory, 
            IMonitorFactory monitorFactory,
            IMsftStorageObjectsProviderFactory storageObjectsProviderFactory)
            : base(configurationService, ApplianceMetadataConfigurationName, true)
        {
            _msftStorageObjectsProvider = storageObjectsProviderFactory.GetMsftStorageObjectsProvider();
            _policyFactory = policyFactory;
            _monitorFactory = monitorFactory;
        }

        private Task InitializationTask
        {
            get
            {
                // Each read goes through InitializeInternal, so the first read starts
                // initialization and every later read gets the same task.
                return this.InitializeInternal();
            }
        }

        /// <summary>
        /// gets the summary of the disks known by the msft storage interface.
        /// </summary>
        /// <returns>
        /// metadata information about the disks
        /// </returns>
        public MsftDiskSummaryCollection GetMsftDisksSummary()
        {
            // Blocks until initialization has finished. A failed first fill is only logged, so the
            // read below still tries to build the data itself.
            this.InitializationTask.Wait();

            MsftDiskSummaryCollection homogenousHardwareMetadata = null;
            lock (_updateLock)
            {
                homogenousHardwareMetadata = RetrieveApplianceDiskMetadataCacheThreadUnsafe();
            }
            // Reached when no pass of the retrieval loop produced a collection, for example when
            // RetryCount is negative and the loop never runs.
            if (homogenousHardwareMetadata == null)
            {
                throw new InvalidOperationException(OperatingSystemServiceLocalization.MsftMetadataNotFoundError);
            }

            return homogenousHardwareMetadata;
        }

        /// <summary>
        /// forces an update of the disks metadata
        /// </summary>
        public void ForceMsftDisksUpdate()
        {
            lock (_updateLock)
            {
                // GetMsftDisksSummary takes the same lock, so it never reads the cache between the
                // removal and the rebuild done here.
                UpdateMsftDisksMetadataThreadUnsafe();
            }
        }

        /// <summary>
        ///  Dispose unmanaged objects.
        /// </summary>
        /// <param name="disposing">True if disposing.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // The key is fixed and MemoryCache.Default is shared by the whole process, so this
                // drops the entry no matter which instance stored it.
                SafeRemoveMetadataFromCache(MsftDiskMetadataCacheKey);

                // dispose the initialization task
                if (_initializationTask != null)
                {
                    // Waiting first lets a running initialization finish, since Task.Dispose
                    // throws on a task that has not completed.
                    _initializationTask.Wait();
                    _initializationTask.Dispose();
                    _initializationTask = null;
                }
            }

            // Dispose base
            base.Dispose(disposing);
        }

        /// <summary>
        /// No real configuration for this service.
        /// </summary>
        /// <param name="oldConfiguration">oldConfiguration</param>
        /// <param name="newConfiguration">newConfiguration</param>
        protected override void ApplyConfiguration(MetadataServiceConfiguration oldConfiguration, MetadataServiceConfiguration newConfiguration)
        {
            // no real "dynamic" configuration for this service.
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = @"This should not fail the Initialization step")]
        private Task InitializeInternal()
        {
            if (_initializationTask == null)
            {
                lock (_initializeLock)
                {
                    if (_initializationTask == null)
                    {
                        // The outer null test skips the lock once the task exists; the inner test
                        // stops two racing callers from each starting a task.
                        _initializationTask = Task.Factory.StartNew(() =>
                        {
                            // Base initialization sits outside the try, so a failure here faults
                            // the task and the Wait in GetMsftDisksSummary rethrows it wrapped in
                            // an AggregateException. Only a failed cache fill is swallowed.
                            base.Initialize();
                            try
                            {
                                UpdateMsftDisksMetadataThreadUnsafe();
                            }
                            catch (Exception ex)
                            {
                                Logger.ErrorException(ex, "Initialization of the Appliance cache has failed");
                            }
                        });
                    }
                }
            }

            return _initializationTask;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "It's ok")]
        private static void SafeRemoveMetadataFromCache(string key)
        {
            try
            {
                // Removal failures are logged rather than thrown, so Dispose and a forced update
                // carry on.
                MemoryCache.Default.Remove(key, null);
            }
            catch (Exception ex)
            {
                Logger.WarnException(ex, "Failed to remove cache entry: {0}", key);
            }
        }

        private void UpdateMsftDisksMetadataThreadUnsafe()
        {
            // Dropping the entry first makes the retrieval below miss the cache and rebuild from
            // the provider instead of returning the old collection.
            SafeRemoveMetadataFromCache(MsftDiskMetadataCacheKey);

            RetrieveApplianceDiskMetadataCacheThreadUnsafe();
        }
        
        private MsftDiskSummaryCollection RetrieveApplianceDiskMetadataCacheThreadUnsafe()
        {
            MsftDiskSummaryCollection msftDiskMetadata = null;

            int retries = 0;
            // Allows up to RetryCount + 1 passes: with RetryCount 2, retries takes the values 0, 1
            // and 2. A pass that finds the entry or builds a new collection leaves a non-null
            // value, which ends the loop.
            while (msftDiskMetadata == null && retries <= this.CurrentConfiguration.RetryCount)
            {
                // The as cast gives null both when the key is absent and when it holds some other
                // type; in either case a fresh collection is built and stored over it.
                msftDiskMetadata = MemoryCache.Default.Get(MsftDiskMetadataCacheKey, null) as MsftDiskSummaryCollection;

                if (msftDiskMetadata == null)
                {
                    msftDiskMetadata = GetMsftDiskMetadataInternal();
                    MemoryCache.Default.Set(MsftDiskMetadataCacheKey, msftDiskMetadata, CreateMsftMetadataCacheItemPolicy(), null);
                }

                retries++;
            }

            return msftDiskMetadata;
        }

        private MsftDiskSummaryCollection GetMsftDiskMetadataInternal()
        {
            // Returns an empty collection when the provider reports no disks, otherwise one
            // summary per disk in the provider's order.
            MsftDiskSummaryCollection result = new MsftDiskSummaryCollection();
            foreach (var msftDisk in _msftStorageObjectsProvider.GetAllDisks())
            {
                result.Add(msftDisk.GetDiskSummary());
            }

            return result;
        }
        
        private CacheItemPolicy CreateMsftMetadataCacheItemPolicy()
        {
            // The policy factory receives this method as a delegate, together with the configured
            // UpdateTimeout and the monitor factory.
            return _policyFactory.Create(GetMsftDiskMetadataInternal, CurrentConfiguration.UpdateTimeout, _monitorFactory);
        }
    }
}
