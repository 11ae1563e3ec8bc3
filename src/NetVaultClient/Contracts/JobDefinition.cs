/*
 * Describes a job by client name, numeric id and type, title, selection set and service id. Each
 * property is bound to a lowercase JSON name.
 */
using Newtonsoft.Json;

namespace Replay.Common.Implementation.NetVaultClient.Contracts
{
    public class JobDefinition
    {
        [JsonProperty("clientname")]
        public string ClientName { get; set; }

        [JsonProperty("jobid")]
        public long JobId { get; set; }

        [JsonProperty("jobtype")]
        public int JobType { get; set; }

        [JsonProperty("title")]
        public string Title { get; set; }

        [JsonProperty("selectionsset")]
        public string SelectionsSet { get; set; }

        [JsonProperty("serviceid")]
        public string ServiceId { get; set; }
    }
}
