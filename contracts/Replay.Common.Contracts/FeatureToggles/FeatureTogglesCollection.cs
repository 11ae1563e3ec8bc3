/*
 * Holds the toggles read from configuration, keyed by name, and copies them into a plain
 * dictionary of names to values.
 */
using System.Collections.Generic;
using System.Configuration;

namespace Replay.Common.Contracts.FeatureToggles
{
    /// <summary>
    /// The feature toggles of a <see cref="FeatureTogglesSection"/>, keyed by name.
    /// </summary>
    public class FeatureTogglesCollection : ConfigurationElementCollection
    {
        public void Add(FeatureToggle featureToggle)
        {
            BaseAdd(featureToggle);
        }

        public IDictionary<string, string> GetAllFeatureToggles()
        {
            var featureToggles = new Dictionary<string, string>();
            foreach (FeatureToggle featureToggle in this)
            {
                // Indexer assignment, not Add, so a repeated key keeps its last value instead of
                // throwing.
                featureToggles[featureToggle.Key] = featureToggle.Value;
            }

            return featureToggles;
        }

        protected override ConfigurationElement CreateNewElement()
        {
            return new FeatureToggle();
        }

        protected override object GetElementKey(ConfigurationElement element)
        {
            // The base collection tells elements apart by this key, which is the toggle name.
            return ((FeatureToggle)element).Key;
        }
    }
}
