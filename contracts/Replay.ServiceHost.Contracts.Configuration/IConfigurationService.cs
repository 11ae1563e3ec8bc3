using System;

namespace Replay.ServiceHost.Contracts.Configuration
{
    /// <summary>
    /// The host's store of named settings objects.
    /// </summary>
    public interface IConfigurationService
    {
        /// <summary>
        /// The setting stored under <paramref name="settingName"/>, or the value of
        /// <paramref name="defaultValue"/> when none is stored.
        /// </summary>
        T ReadSingleSettingOrDefault<T>(string settingName, Func<T> defaultValue);

        /// <summary>
        /// Stores <paramref name="value"/> under <paramref name="settingName"/>, replacing the old one.
        /// </summary>
        void WriteSingleSetting<T>(string settingName, T value);
    }
}
