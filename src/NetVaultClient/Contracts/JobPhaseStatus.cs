/*
 * Reports the state of one job phase along with the job id and title. The run fields and the exit
 * fields each carry an instance, a start time, a numeric status and a status message. The exit
 * fields also carry a transferred byte count, and an average size is included. Every time and
 * status is kept as a raw long, with no conversion.
 */
using Newtonsoft.Json;

namespace Replay.Common.Implementation.NetVaultClient.Contracts
{
    public class JobPhaseStatus
    {
        [JsonProperty("phase")]
        public int Phase { get; set; }

        [JsonProperty("runstarttime")]
        public long RunStartTime { get; set; }

        [JsonProperty("runstatusmsg")]
        public string RunStatusMessage { get; set; }

        [JsonProperty("runstatus")]
        public long RunStatus { get; set; }

        [JsonProperty("runinstance")]
        public long RunInstance { get; set; }

        [JsonProperty("exitinstance")]
        public long ExitInstance { get; set; }

        [JsonProperty("exitstarttime")]
        public long ExitStartTime { get; set; }

        [JsonProperty("exitstatus")]
        public long ExitStatus { get; set; }

        [JsonProperty("exitstatusmsg")]
        public string ExitStatusMessage { get; set; }

        [JsonProperty("exitbytestransferred")]
        public long ExitBytesTransferred { get; set; }

        [JsonProperty("averagesize")]
        public long AverageSize { get; set; }

        [JsonProperty("jobid")]
        public long JobId { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }
    }
}
