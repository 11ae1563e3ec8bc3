/*
 * One add element of the feature toggle section, holding a key and a value in the configuration
 * element's property bag.
 */
using System.Configuration;

namespace Replay.Common.Contracts.FeatureToggles
{
    /// <summary>
    /// One feature toggle: a name and its value.
    /// </summary>
    public class FeatureToggle : ConfigurationElement
    {
        /// <summary>
        /// Each name is used both in an attribute and in the indexer; the two must match for the
        /// attribute and the property to refer to the same value.
        /// </summary>
        private const string KeyPropertyName = "key";
        private const string ValuePropertyName = "value";

        /// <summary>
        /// Used by the collection to create elements while configuration is read.
        /// </summary>
        public FeatureToggle()
        {
        }

        public FeatureToggle(string key, string value)
        {
            Key = key;
            Value = value;
        }

        [ConfigurationProperty(KeyPropertyName, IsKey = true, IsRequired = true)]
        public string Key
        {
            get { return (string)this[KeyPropertyName]; }
            set { this[KeyPropertyName] = value; }
        }

        [ConfigurationProperty(ValuePropertyName)]
        public string Value
        {
            get { return (string)this[ValuePropertyName]; }
            set { this[ValuePropertyName] = value; }
        }
    }
}
