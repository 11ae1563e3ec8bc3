namespace Replay.Common.Contracts.Metadata
{
    /// <summary>
    /// The Core's own metadata as last cached.
    /// </summary>
    public interface IMetadataCacheServiceAdapter
    {
        CoreMetadata GetCached();
    }
}
