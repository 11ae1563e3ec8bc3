using System;

namespace Replay.Common.Contracts.Cloud.Amazon.Seeding
{
    /// <summary>
    /// Writes a property as the manifest line "Name: value". An optional one is left out while
    /// blank; one that depends on another property is written only while that one has a value.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class ManifestPropertyAttribute : Attribute
    {
        public ManifestPropertyAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }

        public bool IsRequired { get; set; }

        /// <summary>
        /// The name of the property this one depends on.
        /// </summary>
        public string DependsOn { get; set; }
    }
}
