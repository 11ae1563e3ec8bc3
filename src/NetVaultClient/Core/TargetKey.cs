/*
 * Identifies a target by creation class name, name, service id and library id. ServiceId is bound
 * to the JSON name ServiceID.
 */
using Newtonsoft.Json;

namespace Replay.Common.Implementation.NetVaultClient.Core
{
    public class TargetKey
    {
        public string CreationClassName { get; set; }

        public string Name { get; set; }

        [JsonProperty("ServiceID")]
        public string ServiceId { get; set; }

        [JsonProperty("LibraryId")]
        public string LibraryId { get; set; }
    }
}
