namespace Replay.Common.Contracts.Metadata.Storage.Deduplication
{
    /// <summary>
    /// MSFT_DedupJob.State, carrying WMI's number as it is; the library names no value.
    /// </summary>
    public enum DeduplicationJobState
    {
    }
}
