/*
 * Carries one MSFT_DedupJob row as IWmiEnvironment.GetCurrentDeduplicationJobs returns it; coded
 * fields such as JobType, State, ScheduleType and Priority stay raw uints rather than enums.
 */
using System;

namespace Replay.Common.Contracts.WmiApi.Environment
{
    /// <summary>
    /// An MSFT_DedupJob row.
    /// </summary>
    public class DeduplicationJobInfo
    {
        public string Volume { get; set; }

        public DateTime StartTime { get; set; }

        public bool Full { get; set; }

        public string VolumeId { get; set; }

        /// <summary>
        /// Memory is a raw uint; no unit is applied here.
        /// </summary>
        public uint Memory { get; set; }

        public string Id { get; set; }

        public uint JobType { get; set; }

        public uint Priority { get; set; }

        public uint ProcessId { get; set; }

        public uint Progress { get; set; }

        public bool ReadOnly { get; set; }

        public uint ScheduleType { get; set; }

        public uint State { get; set; }

        public bool StopWhenSystemBusy { get; set; }
    }
}
