using System;

namespace Replay.Common.Contracts.Cloud.Amazon.Seeding
{
    /// <summary>
    /// The text an enum member is written as in a manifest; members without one are left out.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)]
    public sealed class ManifestValueAttribute : Attribute
    {
        public ManifestValueAttribute(string value)
        {
            Value = value;
        }

        public string Value { get; private set; }
    }
}
