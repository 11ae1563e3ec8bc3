using System.Collections.Generic;

namespace Replay.Common.Contracts.Settings
{
    /// <summary>
    /// Reads the application's appSettings and reads/writes its feature toggles.
    /// </summary>
    public interface IApplicationConfigService
    {
        void RefreshConfigSettings();

        string GetValueFromAppSettings(string keyName);

        IDictionary<string, string> GetFeatureTogglesFromAppSettings();

        void SaveFeatureTogglesToAppSettings(IDictionary<string, string> featureToggles);
    }
}
