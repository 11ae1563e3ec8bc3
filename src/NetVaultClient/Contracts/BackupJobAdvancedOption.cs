/*
 * Maps the three options of a backup job (creation class name, service id and set name) to
 * lowercase JSON names through Newtonsoft attributes.
 */
using Newtonsoft.Json;

namespace Replay.Common.Implementation.NetVaultClient.Contracts
{
    public class BackupJobAdvancedOption
    {
        [JsonProperty("creationclassname")]
        public string CreationClassName { get; set; }

        [JsonProperty("serviceid")]
        public string ServiceId { get; set; }

        [JsonProperty("setname")]
        public string SetName { get; set; }
    }
}
