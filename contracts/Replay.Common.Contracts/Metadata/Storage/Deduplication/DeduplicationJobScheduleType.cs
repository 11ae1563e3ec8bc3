namespace Replay.Common.Contracts.Metadata.Storage.Deduplication
{
    /// <summary>
    /// MSFT_DedupJob.ScheduleType, carrying WMI's number as it is; the library names no value.
    /// </summary>
    public enum DeduplicationJobScheduleType
    {
    }
}
