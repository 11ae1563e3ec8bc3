namespace Replay.Common.Implementation.OperatingSystem.Provisioning.RaidObjects
{
    using System.Globalization;

    using Replay.Common.Contracts.OperatingSystem.Provisioning.RaidObjects;
    using Replay.Common.Contracts.Storage;
    using Replay.Common.Contracts.WmiApi;
    using Replay.Common.Implementation.Storage.StorageMsftWmi;
    using Replay.ServiceHost.Contracts.Configuration;
    using Replay.ServiceHost.Implementation.Services;

    /// <summary>
    /// Represents a storage objects provider factory.
    /// </summary>
    public class StorageObjectsProviderFactory : ConfigurableService<StorageObjectsProviderFactoryConfiguration>, IStorageObjectsProviderFactory
    {
        /// <summary>
        /// Name of the registered configuration of the service.
        /// </summary>
        public const string RegisteredProfileProviderConfigurationName = "StorageObjectsProviderFactoryConfiguration";

        /// <summary>
        /// Instance synchronization lock.
        /// </summary>
        private static readonly object _lock = new object();

        /// <summary>
        /// Singleton instance of provider.
        /// </summary>
        private static IStorageObjectsProvider _providerInstance = null;

        /// <summary>
        /// Singleton instance of MSFT provider.
        /// </summary>
        private static IMsftStorageObjectsProvider _msftProviderInstance = null;

        /// <summary>
        /// The WMI wrapper factory.
        /// </summary>
        private readonly IWmiWrapperFactory _wmiWrapperFactory;

        /// <summary>
        /// Initializes a new instance of the <see cref="StorageObjectsProviderFactory"/> class.
        /// </summary>
        public StorageObjectsProviderFactory(
            IWmiWrapperFactory wmiWrapperFactory,
            IConfigurationService configurationService)
            : base(configurationService, RegisteredProfileProviderConfigurationName, true)
        {
            // Providers are cached in static fields, so they are shared by every factory instance
            // and built with the WMI wrapper factory and configuration of whichever instance asks
            // first.
            this._wmiWrapperFactory = wmiWrapperFactory;
        }

        /// <summary>
        /// Retrieves a storage objects provider.
        /// </summary>
        /// <returns>Storage objects provider instance.</returns>
        public IStorageObjectsProvider GetStorageObjectsProvider()
        {
            // I'm doing double check lock because this is more like a factory and I don't want many initializations happen.
            if (_providerInstance == null)
            {
                lock (_lock)
                {
                    // Checked again inside the lock because another thread may have created the
                    // provider while this one waited; without it the provider could be built
                    // twice.
                    if (_providerInstance == null)
                    {
                        // Configuration is read only when the provider is first built, and
                        // ApplyConfiguration does nothing, so later changes to the retry settings
                        // never reach a cached provider.
                        var configuration = this.ReadConfiguration();
                        if (configuration.UseLsiProvider)
                        {
                            _providerInstance = new LsiStorageObjectsProvider(this._wmiWrapperFactory, configuration.RetryCount, configuration.RetryWaitTimeout);
                        }
                        else
                        {
                            // No instance is stored on this path, so every later call reads the
                            // configuration again and throws again until UseLsiProvider is set.
                            throw new System.NotSupportedException(string.Format(CultureInfo.InvariantCulture, "This configuration is not supported"));
                        }
                    }
                }
            }

            return StorageObjectsProviderFactory._providerInstance;
        }

        /// <summary>
        /// Returns initialized provider for MSFT storage management classes.
        /// </summary>
        /// <returns>Initialized MSFT provider instance.</returns>
        public IMsftStorageObjectsProvider GetMsftStorageObjectsProvider()
        {
            // I'm doing double check lock because this is more like a factory and I don't want many initializations happen.
            if (_msftProviderInstance == null)
            {
                // The same lock guards both providers, so building one blocks building the other.
                lock (_lock)
                {
                    if (_msftProviderInstance == null)
                    {
                        var configuration = this.ReadConfiguration();
                        _msftProviderInstance = new MsftStorageObjectsProvider(this._wmiWrapperFactory, configuration.RetryCount, configuration.RetryWaitTimeout);
                    }
                }                
            }

            return StorageObjectsProviderFactory._msftProviderInstance;
        }
        
        /// <summary>
        /// Applies new configuration.
        /// </summary>
        /// <param name="oldConfiguration">Old configuration.</param>
        /// <param name="newConfiguration">New configuration.</param>
        protected override void ApplyConfiguration(StorageObjectsProviderFactoryConfiguration oldConfiguration, StorageObjectsProviderFactoryConfiguration newConfiguration)
        {
        }

        /// <summary>
        /// Releases all resources used by this service.
        /// </summary>
        /// <param name="disposing">A value indicating whether this instance is being disposed.</param>
        protected override void Dispose(bool disposing)
        {
            // The cached static providers are not released here and stay in use after this
            // instance is disposed.
            base.Dispose(disposing);
        }
    }
}
