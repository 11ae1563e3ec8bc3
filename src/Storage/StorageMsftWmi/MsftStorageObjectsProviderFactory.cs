namespace Replay.Common.Implementation.Storage.StorageMsftWmi
{
    using Replay.Common.Contracts.Storage;
    using Replay.Common.Contracts.Appliance;
    using Replay.Common.Contracts.WmiApi;
    using Replay.ServiceHost.Contracts.Configuration;
    using Replay.ServiceHost.Implementation.Services;

    /// <summary>
    /// Factory 
    /// </summary>
    public sealed class MsftStorageObjectsProviderFactory : ConfigurableService<MsftStorageObjectsProviderFactoryConfiguration>, 
        IMsftStorageObjectsProviderFactory
    {
        /// <summary>
        /// identifies the profile metadata configuration
        /// </summary>
        public const string RegisteredProfileProviderConfigurationName = "MsftStorageObjectsProviderFactoryConfiguration";

        /// <summary>
        /// Static, so a single provider is shared by every factory instance in the process.
        /// </summary>
        private static readonly object _lock = new object();

        private static IMsftStorageObjectsProvider _msftProviderInstance = null;


        private readonly IWmiWrapperFactory _wmiWrapperFactory;

        /// <summary>
        /// creates a new instance of the provider factory.
        /// </summary>
        /// <param name="wmiWrapperFactory">the wmi wrapper factory used to read wmi objects</param>
        /// <param name="configurationService">the configuration service</param>
        public MsftStorageObjectsProviderFactory(IWmiWrapperFactory wmiWrapperFactory, IConfigurationService configurationService)
            : base(configurationService, RegisteredProfileProviderConfigurationName, true)
        {
            _wmiWrapperFactory = wmiWrapperFactory;
        }

        /// <summary>
        /// gets the current instance of <see cref="IMsftStorageObjectsProvider"/>
        /// </summary>
        /// <returns></returns>
        public IMsftStorageObjectsProvider GetMsftStorageObjectsProvider()
        {
            // Double-checked creation: the unlocked test keeps later calls lock-free, and the test
            // inside the lock stops two threads from both building a provider.
            if (_msftProviderInstance == null)
            {
                lock (_lock)
                {
                    if (_msftProviderInstance == null)
                    {
                        // Configuration is read only once, when the first provider is built; retry
                        // count and wait timeout are fixed from then on, which is why
                        // ApplyConfiguration does nothing.
                        MsftStorageObjectsProviderFactoryConfiguration currentConfiguration = ReadConfiguration();
                        _msftProviderInstance = new MsftStorageObjectsProvider(_wmiWrapperFactory,
                                    currentConfiguration.RetryCount,
                                    currentConfiguration.RetryWaitTimeout);
                    }
                }
            }

            return _msftProviderInstance;
        }

        /// <summary>
        /// Called after the service configuration changes, so the service will have a chance to restart and
        /// take them into account.
        /// </summary>
        /// <param name="oldConfiguration">Old configuration values.</param>
        /// <param name="newConfiguration">New configuration values.</param>
        protected override void ApplyConfiguration(
            MsftStorageObjectsProviderFactoryConfiguration oldConfiguration, 
            MsftStorageObjectsProviderFactoryConfiguration newConfiguration)
        {
            // no real "dynamic" configuration for this service.
        }

        /// <summary>
        /// Override dispose method.
        /// </summary>
        /// <param name="disposing">True if disposing</param>
        protected override void Dispose(bool disposing)
        {
            // The shared provider is kept on dispose, so another factory instance still gets the
            // same object.
            base.Dispose(disposing);
        }
    }
}
