namespace Replay.Common.Contracts.Metadata.Storage.Deduplication
{
    /// <summary>
    /// MSFT_DedupJob.Priority, carrying WMI's number as it is; the library names no value.
    /// </summary>
    public enum DeduplicationJobPriority
    {
    }
}
