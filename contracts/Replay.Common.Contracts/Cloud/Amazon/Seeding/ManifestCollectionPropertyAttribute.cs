namespace Replay.Common.Contracts.Cloud.Amazon.Seeding
{
    /// <summary>
    /// Writes a collection as a "Name:" line followed by one indented line per item, each
    /// starting with <see cref="ItemPrefix"/>.
    /// </summary>
    public sealed class ManifestCollectionPropertyAttribute : ManifestPropertyAttribute
    {
        public ManifestCollectionPropertyAttribute(string name)
            : base(name)
        {
        }

        public string ItemPrefix { get; set; }
    }
}
