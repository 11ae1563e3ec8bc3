/*
 * Holds one job history entry with its class, creation time, message text, warning level and
 * service id.
 */
using System;
using Newtonsoft.Json;

namespace Replay.Common.Implementation.NetVaultClient.Contracts
{
    public class JobHistory
    {
        [JsonProperty("classstring")]
        public string Class { get; set; }

        /// <summary>
        /// The JSON field carries a string, which the JSON reader parses into a DateTime.
        /// </summary>
        [JsonProperty("creationdatestring")]
        public DateTime CreationDate { get; set; }

        [JsonProperty("messagetext")]
        public string MessageText { get; set; }

        [JsonProperty("warnlevel")]
        public int WarningLevel { get; set; }

        [JsonProperty("serviceid")]
        public string ServiceId { get; set; }
    }
}
