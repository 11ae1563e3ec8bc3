/*
 * Names a target set with its service id and whether it was created automatically, using lowercase
 * JSON names.
 */
using Newtonsoft.Json;

namespace Replay.Common.Implementation.NetVaultClient.Contracts
{
    public class TargetSet
    {
        [JsonProperty("serviceid")]
        public string ServiceId { get; set; }

        [JsonProperty("setname")]
        public string Name { get; set; }

        [JsonProperty("autocreated")]
        public bool AutoCreated { get; set; }
    }
}
