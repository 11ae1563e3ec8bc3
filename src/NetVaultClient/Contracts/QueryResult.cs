/*
 * Common result of a server query: a result flag and a success flag, a message, and a job id and
 * instance. JobId is read from the JSON field JobID.
 */
using Newtonsoft.Json;

namespace Replay.Common.Implementation.NetVaultClient.Contracts
{
    public class QueryResult
    {
        public bool Result { get; set; }

        public bool Success { get; set; }

        public string ReturnMessage { get; set; }

        [JsonProperty("JobID")]
        public long JobId { get; set; }

        public long Instance { get; set; }
    }
}
