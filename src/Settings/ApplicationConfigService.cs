/*
 * Reads app settings and a feature toggle section from the application's config file, and writes
 * the toggles back. Reads go through ConfigurationManager's cached sections, so later reads only
 * see the file's current contents after RefreshConfigSettings or the refresh at the end of a save.
 */
using System.Collections.Generic;
using System.Configuration;
using Replay.Common.Contracts.FeatureToggles;
using Replay.Common.Contracts.Settings;

namespace Replay.Common.Implementation.Settings
{
    public class ApplicationConfigService : IApplicationConfigService
    {
        private const string AppConfigSectionName = "appSettings";
        private const string FeatureTogglesAppSettingsSectionName = "FeatureTogglesSection";

        public void RefreshConfigSettings()
        {
            ConfigurationManager.RefreshSection(AppConfigSectionName);
        }

        public string GetValueFromAppSettings(string keyName)
        {
            // Returns null when the key is absent.
            return ConfigurationManager.AppSettings.Get(keyName);
        }

        public IDictionary<string, string> GetFeatureTogglesFromAppSettings()
        {
            var featureTogglesSection = (FeatureTogglesSection)ConfigurationManager.GetSection(FeatureTogglesAppSettingsSectionName);
            // A missing section, or a section with no toggle collection, gives an empty dictionary
            // instead of null.
            return (featureTogglesSection != null && featureTogglesSection.FeatureToggles != null) 
                ? featureTogglesSection.FeatureToggles.GetAllFeatureToggles()
                : new Dictionary<string, string>();
        }

        public void SaveFeatureTogglesToAppSettings(IDictionary<string, string> featureToggles)
        {
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            var featureTogglesSection = (FeatureTogglesSection)config.GetSection(FeatureTogglesAppSettingsSectionName);
            if (featureTogglesSection != null)
            {
                // The old section is dropped whole, so any toggle not in the given dictionary is
                // removed from the file.
                config.Sections.Remove(FeatureTogglesAppSettingsSectionName);
            }          
          
            featureTogglesSection = new FeatureTogglesSection();
            foreach (var featureToggle in featureToggles)
            {
                featureTogglesSection.FeatureToggles.Add(new FeatureToggle(featureToggle.Key, featureToggle.Value));
            }
            
            config.Sections.Add(FeatureTogglesAppSettingsSectionName, featureTogglesSection);
            // Full mode writes every property of the section, not only the changed ones. The
            // refresh that follows makes GetFeatureTogglesFromAppSettings read the new values.
            config.Save(ConfigurationSaveMode.Full);
            ConfigurationManager.RefreshSection(FeatureTogglesAppSettingsSectionName);
           
        }
    }
}
