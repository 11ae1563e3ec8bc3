/*
 * Extension helpers for the Amazon SDK, plus a reflection-driven manifest writer.
 * GenerateSeedManifest reads the class and property attributes on a contract object and writes one
 * "name: value" line for each qualifying property. It hands each value to ApplyManifestProperty,
 * which maps enums through their ManifestValue attribute and recurses into attributed nested
 * objects one tab deeper. Collections become a header line with one indented line per item.
 */
using Amazon;
using Amazon.ImportExport;
using Amazon.S3;
using Newtonsoft.Json.Serialization;
using Replay.Common.Contracts.Cloud.Amazon.Seeding;
using Replay.Logging;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace Replay.Common.Implementation.Cloud.Amazon
{
    public static class AmazonHelper
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// The placeholders are {0} name, {1} value and {2} indent prefix: prefix "\t", name "a"
        /// and value 5 give "\ta: 5\n". The collection form drops the colon, and the class form
        /// puts the name on its own line above an already formatted block.
        /// </summary>
        private const string PropertyValueFormat = "{2}{0}: {1}\n";
        private const string PropertyCollectionValueFormat = "{2}{0} {1}\n";
        private const string ClassValueFormat = "{2}{0}:\n{1}";

        private const string UnknownRegionName = "Unknown";

        public static RegionEndpoint AsRegionEndpoint(this S3Region region)
        {
            var regionEndpoint = RegionEndpoint.GetBySystemName(region);

            // GetBySystemName returns an endpoint whose DisplayName is "Unknown" for a name it
            // does not recognize, so the display name is compared here.
            if (regionEndpoint.DisplayName == UnknownRegionName)
            {
                // Only a non-blank region logs a warning; an empty or whitespace region falls back
                // to US East 1 silently.
                if (!string.IsNullOrWhiteSpace(region.Value))
                    _logger.Warn("Cannot identify Region Endpoint by S3 Region '{0}', will use default '{1}'",
                                        region, RegionEndpoint.USEast1);

                regionEndpoint = RegionEndpoint.USEast1;
            }

            return regionEndpoint;
        }

        public static SeedJobType AsJobType(this JobType jobType)
        {
            // Any job type other than Export maps to Import.
            return jobType == JobType.Export ? SeedJobType.Export : SeedJobType.Import;
        }

        /// <summary>
        /// Matching is case-insensitive, so "export" parses. Input that makes Enum.Parse throw an
        /// ArgumentException, including null, yields fault instead.
        /// </summary>
        public static T ParseEnum<T>(this string value, T fault)
        {
            T result = fault;
            try
            {
                result = (T)Enum.Parse(typeof(T), value, true);
            }
            catch (ArgumentException)
            {
                // Default to the provided fault value.
            }

            return result;
        }

        #region Amazon Manifest Generation

        /// <summary>
        /// A null contract gives an empty string, but a type without ManifestClassAttribute gives
        /// null. The special property line comes first, followed by properties in the order
        /// GetProperties returns them.
        /// </summary>
        public static string GenerateSeedManifest(object contract, string prefix = "")
        {
            if (contract == null) return string.Empty;

            var classAttrib = Attribute.GetCustomAttribute(contract.GetType(),
                typeof(ManifestClassAttribute)) as ManifestClassAttribute;

            if (classAttrib == null) return null;

            string manifest = string.Empty;

            if (!string.IsNullOrWhiteSpace(classAttrib.SpecialProperty) &&
                !string.IsNullOrWhiteSpace(classAttrib.SpecialValue))
            {
                manifest += string.Format(CultureInfo.InvariantCulture, PropertyValueFormat,
                    classAttrib.SpecialProperty, classAttrib.SpecialValue, prefix);
            }

            foreach (var prop in contract.GetType().GetProperties())
            {
                var attributes =
                    prop.GetCustomAttributes(typeof(ManifestPropertyAttribute), true) as ManifestPropertyAttribute[];
                if (attributes == null || !attributes.Any()) continue;

                var attribute = attributes.First();
                var value = prop.GetValue(contract, null);

                // Optional properties that are null or blank are skipped, while a required one is
                // written even when empty, as "name: \n".
                if (!attribute.IsRequired && (value == null || string.IsNullOrWhiteSpace(value.ToString())))
                    continue;

                // Only attach the property if it has no dependencies, or it has a value for its dependency attribute.
                if (!string.IsNullOrWhiteSpace(attribute.DependsOn) &&
                    !HasDependsPropertyValue(contract, attribute.DependsOn)) continue;

                var collection = attribute as ManifestCollectionPropertyAttribute;
                if (collection == null)
                {
                    manifest += ApplyManifestProperty(PropertyValueFormat, prefix, attribute.Name, value);
                }
                else
                {
                    // We've got a collection - we'll write the collection attribute, and then create a new property for each of its values.
                    var list = value as IEnumerable;
                    // A value under a collection attribute that is not enumerable produces no
                    // output.
                    if (list == null) continue;

                    var innerProperties = string.Empty;

                    foreach (var item in list)
                    {
                        // Each item sits one tab deeper than the header and uses the collection's
                        // item prefix as its name.
                        innerProperties += ApplyManifestProperty(PropertyCollectionValueFormat, prefix + "\t", collection.ItemPrefix, item);
                    }

                    // An empty list still writes the header line with nothing beneath it.
                    manifest += string.Format(CultureInfo.InvariantCulture, ClassValueFormat, attribute.Name, innerProperties, prefix);
                }
            }
            return manifest;
        }

        private static string ApplyManifestProperty(string propertyFormat, string prefix, string manifestName, object propertyValue)
        {
            var manifestValue = string.Empty;

            var enumValue = propertyValue as Enum;
            // An enum member without a ManifestValue attribute writes nothing, not even the
            // property name.
            if (enumValue != null)
            {
                // Write the manifest value as the special name defined on the enum member, if there is one.
                var manifestEnumValue = GetEnumManifestValue(enumValue);

                if (!string.IsNullOrWhiteSpace(manifestEnumValue))
                    manifestValue += string.Format(CultureInfo.InvariantCulture, propertyFormat, manifestName, manifestEnumValue, prefix);
            }
            else
            {
                var classAttribute = propertyValue == null ? null : Attribute.GetCustomAttribute(propertyValue.GetType(), typeof(ManifestClassAttribute))
                    as ManifestClassAttribute;
                // Null values and values whose type lacks ManifestClassAttribute are written
                // through their ToString text.
                if (classAttribute == null)
                {
                    manifestValue += string.Format(CultureInfo.InvariantCulture, propertyFormat, manifestName, propertyValue, prefix);
                }
                else
                {
                    manifestValue += string.Format(CultureInfo.InvariantCulture, ClassValueFormat, manifestName,
                        GenerateSeedManifest(propertyValue, prefix + "\t"), prefix);
                }
            }

            return manifestValue;
        }

        private static string GetEnumManifestValue(Enum propertyValue)
        {
            var propertyType = propertyValue.GetType();
            var enumName = Enum.GetName(propertyType, propertyValue);

            // The attribute sits on the enum's field for that member, so the member name is
            // resolved first. More than one such attribute would make SingleOrDefault throw.
            var valueAttribute = propertyType.GetField(enumName).GetCustomAttributes(false)
                .OfType<ManifestValueAttribute>().SingleOrDefault();

            if (valueAttribute != null) return valueAttribute.Value;

            return null;
        }

        /// <summary>
        ///     Returns TRUE when the contract property the value of the property name provided exists and is not empty.
        /// </summary>
        private static bool HasDependsPropertyValue(object contract, string dependsPropertyName)
        {
            // The dependency is matched by exact, case-sensitive property name. Its value counts
            // as present only when it is non-null with non-blank text.
            var propertyDependedOn = contract.GetType().GetProperties().First(x => x.Name == dependsPropertyName);
            if (propertyDependedOn == null) return false;

            var propertyValue = propertyDependedOn.GetValue(contract, null);

            if (propertyValue == null || string.IsNullOrWhiteSpace(propertyValue.ToString())) return false;

            return true;
        }

        #endregion
    }
}
