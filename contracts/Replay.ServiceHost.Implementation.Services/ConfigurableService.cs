using System;
using Replay.ServiceHost.Contracts.Configuration;

namespace Replay.ServiceHost.Implementation.Services
{
    /// <summary>
    /// A service whose settings object of type <typeparamref name="T"/> is stored in the host's
    /// configuration under one name.
    /// </summary>
    public abstract class ConfigurableService<T> : BaseService
    {
        private readonly string _configurationName;
        private readonly bool _autoApplyConfiguration;

        /// <param name="configurationService">The host's configuration store.</param>
        /// <param name="configurationName">The name the settings are stored under.</param>
        /// <param name="autoApplyConfiguration">Whether WriteConfiguration makes the written settings
        /// current and passes them to ApplyConfiguration.</param>
        /// <param name="isBackupableConfiguration">Whether the settings belong to the host's
        /// configuration backup.</param>
        protected ConfigurableService(IConfigurationService configurationService, string configurationName, bool autoApplyConfiguration = false,
            bool isBackupableConfiguration = false)
        {
            ConfigurationService = configurationService;
            _configurationName = configurationName;
            _autoApplyConfiguration = autoApplyConfiguration;
            IsBackupableConfiguration = isBackupableConfiguration;
        }

        public bool IsBackupableConfiguration { get; }

        protected IConfigurationService ConfigurationService { get; }

        /// <summary>
        /// The settings read by Initialize, or the last ones written and applied.
        /// </summary>
        protected T CurrentConfiguration { get; private set; }

        /// <summary>
        /// Loads the stored settings into CurrentConfiguration.
        /// </summary>
        public override void Initialize()
        {
            CurrentConfiguration = ReadConfiguration();
        }

        /// <summary>
        /// The stored settings, or CreateDefaultConfiguration's when none are stored.
        /// </summary>
        public T ReadConfiguration()
        {
            return ConfigurationService.ReadSingleSettingOrDefault(_configurationName, CreateDefaultConfiguration);
        }

        protected void WriteConfiguration(T configuration)
        {
            ConfigurationService.WriteSingleSetting(_configurationName, configuration);
            if (_autoApplyConfiguration)
            {
                T oldConfiguration = CurrentConfiguration;
                CurrentConfiguration = configuration;
                ApplyConfiguration(oldConfiguration, configuration);
            }
        }

        protected abstract void ApplyConfiguration(T oldConfiguration, T newConfiguration);

        protected virtual T CreateDefaultConfiguration()
        {
            return Activator.CreateInstance<T>();
        }
    }
}
