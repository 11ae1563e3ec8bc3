using System;

namespace Replay.Common.Contracts.Cloud.Amazon.Seeding
{
    /// <summary>
    /// Marks a class written as a manifest section; a special property/value pair, when both are
    /// given, is written before the properties (e.g. "manifestVersion: 2.0").
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ManifestClassAttribute : Attribute
    {
        public string SpecialProperty { get; set; }

        public string SpecialValue { get; set; }
    }
}
