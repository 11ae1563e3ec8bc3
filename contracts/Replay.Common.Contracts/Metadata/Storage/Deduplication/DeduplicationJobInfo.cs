/*
 * Carries one deduplication job's identity, volume, type, priority, schedule, state, process and
 * progress as plain settable values. The enum fields hold WMI's numbers.
 */
using System;

namespace Replay.Common.Contracts.Metadata.Storage.Deduplication
{
    /// <summary>
    /// A running or queued data deduplication job (MSFT_DedupJob) of a volume.
    /// </summary>
    public class DeduplicationJobInfo
    {
        public string Id { get; set; }

        public string Volume { get; set; }

        public string VolumeId { get; set; }

        public DeduplicationJobType JobType { get; set; }

        /// <summary>
        /// Priority, ScheduleType and State use enums with no named members, so a value only
        /// compares or prints as its number.
        /// </summary>
        public DeduplicationJobPriority Priority { get; set; }

        public DeduplicationJobScheduleType ScheduleType { get; set; }

        public DeduplicationJobState State { get; set; }

        public uint ProcessId { get; set; }

        /// <summary>Percent done.</summary>
        public uint Progress { get; set; }

        public uint Memory { get; set; }

        public DateTime StartTime { get; set; }

        public bool Full { get; set; }

        public bool ReadOnly { get; set; }

        public bool StopWhenSystemBusy { get; set; }
    }
}
