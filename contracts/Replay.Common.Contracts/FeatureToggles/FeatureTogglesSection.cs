using System.Configuration;

namespace Replay.Common.Contracts.FeatureToggles
{
    /// <summary>
    /// The configuration section that holds the feature toggles:
    /// &lt;featureToggles&gt;&lt;add key="..." value="..." /&gt;&lt;/featureToggles&gt;.
    /// </summary>
    public class FeatureTogglesSection : ConfigurationSection
    {
        private const string FeatureTogglesPropertyName = "featureToggles";

        [ConfigurationProperty(FeatureTogglesPropertyName)]
        [ConfigurationCollection(typeof(FeatureTogglesCollection))]
        public FeatureTogglesCollection FeatureToggles
        {
            get { return (FeatureTogglesCollection)this[FeatureTogglesPropertyName]; }
        }
    }
}
