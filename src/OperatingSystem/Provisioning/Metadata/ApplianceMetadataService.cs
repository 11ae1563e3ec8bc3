/*
 * Keeps two snapshots of appliance storage in the process-wide MemoryCache, each under its own
 * key: RAID controllers with their storage volumes, and the disk list from the second provider. A
 * lazily started task loads the configuration and fills both entries. Every getter waits for that
 * task, then reads the entry under _updateLock and rebuilds it when absent. Forced updates drop
 * and rebuild entries under the same lock. After a controller rebuild, the old and new snapshots
 * are compared and DriveSlotStateChangedCallback reports every drive slot whose Status changed.
 */
namespace Replay.Common.Implementation.OperatingSystem.Provisioning.Metadata
{
    using System;
    using System.Diagnostics.CodeAnalysis;
    using System.Linq;
    using System.Runtime.Caching;
    using System.Threading.Tasks;
    using Replay.Common.Contracts.Cache;
    using Replay.Common.Contracts.OperatingSystem;
    using Replay.Common.Contracts.OperatingSystem.Provisioning.Metadata;
    using Replay.Common.Contracts.OperatingSystem.Provisioning.RaidObjects;
    using Replay.Common.Contracts.Storage;
    using Replay.Localization.Base.Contracts;
    using Replay.Logging;
    using Replay.ServiceHost.Contracts.Configuration;
    using Replay.ServiceHost.Implementation.Services;

    public class ApplianceMetadataService : ConfigurableService<ApplianceMetadataConfiguration>, IApplianceMetadataService
    {
        /// <summary>
        /// Passed to the base constructor as the name of the configuration section this service
        /// binds to.
        /// </summary>
        public const string ApplianceMetadataConfigurationName = "ApplianceMetadataConfiguration";

        private const string ApplianceStorageMetadataCacheKey = "ApplianceStorageMetadata";

        private const string MsftDiskMetadataCacheKey = "MsftDiskMetadata";

        private static readonly ILogger Logger = LoggerFactory.Instance.GetCurrentClassLogger();

        // Managers
        private readonly IPolicyFactory _policyFactory;

        private readonly IMonitorFactory _monitorFactory;

        // Providers
        private readonly IStorageObjectsProvider _storageObjectsProvider;

        private readonly IMsftStorageObjectsProvider _msftStorageObjectsProvider;

        private Task _initializationTask;

        private readonly object _initializeLock = new object();

        private readonly object _updateLock = new object(); // For synchronizing the update of the repository metadata

        /// <summary>
        /// Both providers are taken from the factory once, here, and reused for every later rebuild
        /// of the cache.
        /// </summary>
        public ApplianceMetadataService(
            IStorageObjectsProviderFactory storageObjectsProviderFactory,
            IConfigurationService configurationService,
            IPolicyFactory policyFactory,
            IMonitorFactory monitorFactory)
            : base(configurationService, ApplianceMetadataConfigurationName, true)
        {
            _storageObjectsProvider = storageObjectsProviderFactory.GetStorageObjectsProvider();
            _msftStorageObjectsProvider = storageObjectsProviderFactory.GetMsftStorageObjectsProvider();
            _policyFactory = policyFactory;
            _monitorFactory = monitorFactory;
        }

        /// <summary>
        /// Called with the old and the new summary of a slot whose Status differs between two
        /// snapshots. It is raised by CompareControllersMetadata, which runs after forced
        /// controller updates and is also handed to the cache policy factory. A null value means no
        /// notification.
        /// </summary>
        public Action<DriveSlotSummary, DriveSlotSummary> DriveSlotStateChangedCallback { get; set; }

        /// <summary>
        /// Every access goes through InitializeInternal, so reading this property is what starts
        /// initialization when nothing has called Initialize yet.
        /// </summary>
        private Task InitializationTask
        {
            get
            {
                return InitializeInternal();
            }
        }

        public override void Initialize()
        {
            this.InitializeInternal();
        }

        /// <summary>
        /// Looks the id up in the full controller list and returns the first exact, case-sensitive
        /// match. It throws ApplianceMetadataException when nothing matches. A missing snapshot
        /// surfaces earlier as ApplianceMetadataNotFoundException from GetAllControllersSummary.
        /// </summary>
        public RaidControllerSummary GetControllerSummary(string controllerId)
        {
            var controller =
                this.GetAllControllersSummary().FirstOrDefault(x => x.Id == controllerId);

            if (controller == null)
            {
                throw new ApplianceMetadataException(
                    SafeFormatter.Format(
                        OperatingSystemServiceLocalization.Culture,
                        OperatingSystemServiceLocalization.ControllerWithIdNotFoundError,
                        controllerId));
            }

            return controller;
        }

        /// <summary>
        /// Unlike GetControllerSummary, an unknown controller id is not an error here: the filter
        /// just yields an empty collection.
        /// </summary>
        public StorageVolumeSummaryCollection GetStorageVolumeSummary(string controllerId)
        {
            return new StorageVolumeSummaryCollection(this.GetAllStorageVolumesSummary().Where(sv => sv.ControllerId == controllerId));
        }

        public RaidControllerSummaryCollection GetAllControllersSummary()
        {
            // If the background refresh failed, this wait still returns, because
            // InitializeInternal logs the exception and does not rethrow it. The read below then
            // fills the cache itself. A configuration that fails to load faults the task instead,
            // and the wait rethrows that failure.
            this.InitializationTask.Wait();

            RaidControllerSummaryCollection metadata;
            // The read holds _updateLock so it cannot interleave with a forced update that has
            // removed the entry and not yet refilled it.
            lock (_updateLock)
            {
                var applianceStorageMetadata = RetrieveApplianceStorageMetadataCacheThreadUnsafe();
                metadata = applianceStorageMetadata == null ? null : applianceStorageMetadata.ControllersSummary;
            }

            // Null means the retry loop ended without a container, or the container had no
            // controller collection.
            if (metadata == null)
            {
                throw new ApplianceMetadataNotFoundException(OperatingSystemServiceLocalization.ControllersMetadataNotFoundError);
            }

            return metadata;
        }

        public StorageVolumeSummaryCollection GetAllStorageVolumesSummary()
        {
            // Same wait semantics as GetAllControllersSummary: a failed background refresh is only
            // logged, and the read below rebuilds the entry.
            this.InitializationTask.Wait();

            StorageVolumeSummaryCollection metadata;
            lock (_updateLock)
            {
                var applianceStorageMetadata = RetrieveApplianceStorageMetadataCacheThreadUnsafe();
                metadata = applianceStorageMetadata == null ? null : applianceStorageMetadata.StorageVolumesSummary;
            }

            if (metadata == null)
            {
                throw new ApplianceMetadataNotFoundException(OperatingSystemServiceLocalization.StorageVolumesMetadataNotFoundError);
            }

            return metadata;
        }

        /// <summary>
        /// Reads the disk snapshot kept under MsftDiskMetadataCacheKey. It follows the same wait,
        /// lock and rebuild-on-miss steps as the controller getters, and throws the not-found
        /// exception when the result is null.
        /// </summary>
        public MsftDiskSummaryCollection GetMsftDisksSummary()
        {
            this.InitializationTask.Wait();

            MsftDiskSummaryCollection metadata;
            lock (_updateLock)
            {
                metadata = this.RetrieveApplianceDiskMetadataCacheThreadUnsafe();
            }

            if (metadata == null)
            {
                throw new ApplianceMetadataNotFoundException(OperatingSystemServiceLocalization.MsftMetadataNotFoundError);
            }

            return metadata;
        }

        /// <summary>
        /// Both refreshes run under one hold of the lock, so no getter can run between the
        /// controller rebuild and the disk rebuild.
        /// </summary>
        public void ForceApplianceStorageMetadataUpdate()
        {
            lock (_updateLock)
            {
                this.UpdateControllersAndStorageVolumesMetadataThreadUnsafe();
                this.UpdateMsftDisksMetadataThreadUnsafe();
            }
        }

        public void ForceControllersAndStorageVolumesUpdate()
        {
            lock (_updateLock)
            {
                this.UpdateControllersAndStorageVolumesMetadataThreadUnsafe();
            }
        }

        public void ForceMsftDisksUpdate()
        {
            lock (_updateLock)
            {
                this.UpdateMsftDisksMetadataThreadUnsafe();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Clear the local cache
                SafeRemoveMetadataFromCache(ApplianceStorageMetadataCacheKey);
                SafeRemoveMetadataFromCache(MsftDiskMetadataCacheKey);

                // Waits for the initialization task before disposing it. Disposing a Task that is
                // still running throws. A failed configuration load is logged, not rethrown, so
                // the base class is still disposed.
                if (_initializationTask != null)
                {
                    try
                    {
                        _initializationTask.Wait();
                    }
                    catch (AggregateException ex)
                    {
                        Logger.ErrorException(ex, "Initialization of the Appliance cache has failed");
                    }

                    _initializationTask.Dispose();
                    _initializationTask = null;
                }
            }

            base.Dispose(disposing);
        }

        /// <summary>
        /// The method body is empty. RetryCount and UpdateTimeout are read from
        /// CurrentConfiguration each time they are used, so changed values take effect on the next
        /// cache rebuild.
        /// </summary>
        [SuppressMessage("Microsoft.Usage", "CA1801:ReviewUnusedParameters", MessageId = "oldConfiguration or newConfiguration", Justification = "Not needed in this implementation")]
        protected override void ApplyConfiguration(ApplianceMetadataConfiguration oldConfiguration, ApplianceMetadataConfiguration newConfiguration)
        {
        }

        /// <summary>
        /// The old entry is captured before removal because removal discards it. The entry is then
        /// rebuilt and read back from the cache, and the pair is compared so that slot status
        /// changes raise the callback.
        /// </summary>
        private void UpdateControllersAndStorageVolumesMetadataThreadUnsafe()
        {
            var oldApplianceMetadataStorageInitialized = MemoryCache.Default.Get(ApplianceStorageMetadataCacheKey) as ApplianceStorageMetadataContainter;

            SafeRemoveMetadataFromCache(ApplianceStorageMetadataCacheKey);
            this.RetrieveApplianceStorageMetadataCacheThreadUnsafe();

            var applianceMetadataStorageInitialized = MemoryCache.Default.Get(ApplianceStorageMetadataCacheKey) as ApplianceStorageMetadataContainter;

            CompareControllersMetadata(oldApplianceMetadataStorageInitialized, applianceMetadataStorageInitialized);
        }

        /// <summary>
        /// Only drops and rebuilds the disk entry; disk snapshots are not compared and raise no
        /// callback.
        /// </summary>
        private void UpdateMsftDisksMetadataThreadUnsafe()
        {
            SafeRemoveMetadataFromCache(MsftDiskMetadataCacheKey);
            this.RetrieveApplianceDiskMetadataCacheThreadUnsafe();
        }

        /// <summary>
        /// The caller must hold _updateLock. Each pass reads the cache first and only builds and
        /// stores a fresh container when the entry is absent. The loop ends at the first non-null
        /// value, so a RetryCount of 2 allows at most three passes. Exceptions from the provider
        /// are not caught here.
        /// </summary>
        private ApplianceStorageMetadataContainter RetrieveApplianceStorageMetadataCacheThreadUnsafe()
        {
            // get the metadata from the cache
            ApplianceStorageMetadataContainter applianceStorageMetadata = null;

            for (int i = 0; applianceStorageMetadata == null && i <= this.CurrentConfiguration.RetryCount; i++)
            {
                applianceStorageMetadata = MemoryCache.Default.Get(ApplianceStorageMetadataCacheKey) as ApplianceStorageMetadataContainter;

                if (applianceStorageMetadata == null)
                {
                    applianceStorageMetadata = this.GetApplianceStorageMetadataInternal();
                    MemoryCache.Default.Set(ApplianceStorageMetadataCacheKey, applianceStorageMetadata, this.CreateApplianceStorageMetadataCacheItemPolicy());
                }
            }

            return applianceStorageMetadata;
        }

        /// <summary>
        /// Same read, then build-and-store loop as the controller version, bounded by RetryCount +
        /// 1 passes, for the disk snapshot.
        /// </summary>
        private MsftDiskSummaryCollection RetrieveApplianceDiskMetadataCacheThreadUnsafe()
        {
            // get the metadata from the cache
            MsftDiskSummaryCollection applianceDiskMetadata = null;

            for (int i = 0; applianceDiskMetadata == null && i <= this.CurrentConfiguration.RetryCount; i++)
            {
                applianceDiskMetadata = MemoryCache.Default.Get(MsftDiskMetadataCacheKey) as MsftDiskSummaryCollection;

                if (applianceDiskMetadata == null)
                {
                    applianceDiskMetadata = this.GetMsftDiskMetadataInternal();
                    MemoryCache.Default.Set(MsftDiskMetadataCacheKey, applianceDiskMetadata, CreateMsftMetadataCacheItemPolicy());
                }
            }

            return applianceDiskMetadata;
        }

        /// <summary>
        /// Walks every controller once. Each controller's summary goes into one collection, and the
        /// summaries of all its volumes are flattened into a second collection. Both are then
        /// returned together so they are cached, and replaced, as a single entry.
        /// </summary>
        private ApplianceStorageMetadataContainter GetApplianceStorageMetadataInternal()
        {
            var controllers = new RaidControllerSummaryCollection();
            var storageVolumes = new StorageVolumeSummaryCollection();

            foreach (var controller in _storageObjectsProvider.GetControllers())
            {
                controllers.Add(controller.GetControllerSummary());
                foreach (var storageVolume in controller.GetStorageVolumes())
                {
                    storageVolumes.Add(storageVolume.GetStorageVolumeSummary());
                }
            }

            return new ApplianceStorageMetadataContainter { ControllersSummary = controllers, StorageVolumesSummary = storageVolumes };
        }

        /// <summary>
        /// Builds a new collection holding one summary per disk returned by the provider, in
        /// provider order.
        /// </summary>
        private MsftDiskSummaryCollection GetMsftDiskMetadataInternal()
        {
            var msftDisks = new MsftDiskSummaryCollection();

            foreach (var msftDisk in _msftStorageObjectsProvider.GetAllDisks())
            {
                msftDisks.Add(msftDisk.GetDiskSummary());
            }

            return msftDisks;
        }

        /// <summary>
        /// Failures while removing an entry are logged as warnings and swallowed, so an update or
        /// Dispose carries on with the next step.
        /// </summary>
        private static void SafeRemoveMetadataFromCache(string key)
        {
            try
            {
                MemoryCache.Default.Remove(key);
            }
            catch (Exception ex)
            {
                Logger.WarnException(ex, "Failed to remove cache entry: {0}", key);
            }
        }

        /// <summary>
        /// The policy is given this class's own rebuild method, the configured UpdateTimeout, the
        /// monitor factory and the comparer. What the factory does with them is left to the
        /// factory.
        /// </summary>
        private CacheItemPolicy CreateApplianceStorageMetadataCacheItemPolicy()
        {
            return _policyFactory.Create(
                this.GetApplianceStorageMetadataInternal,
                this.CurrentConfiguration.UpdateTimeout,
                _monitorFactory,
                this.CompareControllersMetadata);
        }

        /// <summary>
        /// Same inputs as the controller policy, except that no comparer is passed, since disk
        /// snapshots raise no callback.
        /// </summary>
        private CacheItemPolicy CreateMsftMetadataCacheItemPolicy()
        {
            return _policyFactory.Create(
                GetMsftDiskMetadataInternal,
                this.CurrentConfiguration.UpdateTimeout,
                _monitorFactory);
        }

        private Task InitializeInternal()
        {
            // Ensure lazy initialization of the Task after the ApplianceObjectsProvider configuration is loaded
            if (this._initializationTask == null)
            {
                lock (_initializeLock) // synchronize the access to avoid multiple contexts generating multiple real Tasks
                {
                    if (this._initializationTask == null)
                    {
                        // base.Initialize runs first because the update reads
                        // CurrentConfiguration. It sits outside the try, so a configuration
                        // failure faults the task, while a failed metadata refresh is only logged.
                        _initializationTask = Task.Factory.StartNew(() =>
                        {
                            base.Initialize();
                            try
                            {
                                this.ForceApplianceStorageMetadataUpdate();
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

        /// <summary>
        /// Does nothing unless both snapshots have controller collections. Controllers and
        /// enclosures are matched by Id and slots by Name, and only entries present in both
        /// snapshots are compared. For example, if slot "Slot0" of controller "C1" was Online and
        /// is now Failed, the callback receives the Online summary, then the Failed one.
        /// </summary>
        private void CompareControllersMetadata(ApplianceStorageMetadataContainter oldValue, ApplianceStorageMetadataContainter newValue)
        {
            if (oldValue == null || oldValue.ControllersSummary == null || newValue == null || newValue.ControllersSummary == null)
            {
                return;
            }

            foreach (var controllerSummary in newValue.ControllersSummary)
            {
                var oldCtrl = oldValue.ControllersSummary.FirstOrDefault(x => x.Id == controllerSummary.Id);

                if (oldCtrl == null)
                {
                    continue;
                }

                foreach (var enclosureSummary in controllerSummary.EnclosuresSummary)
                {
                    var oldEncl = oldCtrl.EnclosuresSummary.FirstOrDefault(x => x.Id == enclosureSummary.Id);

                    if (oldEncl == null)
                    {
                        // An enclosure missing from the old snapshot has nothing to compare; the
                        // other enclosures are still checked.
                        continue;
                    }

                    foreach (var driveSlotSummary in enclosureSummary.DriveSlotsSummary)
                    {
                        var oldDriveSlot = oldEncl.DriveSlotsSummary.FirstOrDefault(x => x.Name == driveSlotSummary.Name);

                        if (oldDriveSlot == null)
                        {
                            // Likewise a slot name missing from the old snapshot is skipped. Slots
                            // are matched by Name, and enclosures and controllers by Id.
                            continue;
                        }

                        if (driveSlotSummary.Status != oldDriveSlot.Status && DriveSlotStateChangedCallback != null)
                        {
                            DriveSlotStateChangedCallback(oldDriveSlot, driveSlotSummary);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Holds the controller and volume collections built by one provider walk, so both share a
        /// single cache key and expiry.
        /// </summary>
        private sealed class ApplianceStorageMetadataContainter
        {
            public RaidControllerSummaryCollection ControllersSummary { get; set; }

            public StorageVolumeSummaryCollection StorageVolumesSummary { get; set; }
        }
    }
}
