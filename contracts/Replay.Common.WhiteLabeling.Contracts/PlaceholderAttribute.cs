using System;

namespace Replay.Common.WhiteLabeling.Contracts
{
    /// <summary>
    /// Names the placeholder that texts use in place of a branded property's value.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class PlaceholderAttribute : Attribute
    {
        public PlaceholderAttribute(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }
}
