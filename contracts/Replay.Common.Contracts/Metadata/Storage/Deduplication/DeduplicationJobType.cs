namespace Replay.Common.Contracts.Metadata.Storage.Deduplication
{
    /// <summary>
    /// MSFT_DedupJob.Type, with WMI's numbers.
    /// </summary>
    public enum DeduplicationJobType
    {
        Optimization = 1,
        GarbageCollection = 2,
        Scrubbing = 3,
        Unoptimization = 4
    }
}
