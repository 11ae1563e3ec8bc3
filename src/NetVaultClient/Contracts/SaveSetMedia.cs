/*
 * Describes a span of media by start and end values, label, location and media id. The media id is
 * read from the JSON field mid.
 */
using Newtonsoft.Json;

namespace Replay.Common.Implementation.NetVaultClient.Contracts
{
    public class SaveSetMedia
    {
        [JsonProperty("start")]
        public long Start { get; set; }
        
        [JsonProperty("end")]
        public long End { get; set; }

        [JsonProperty("label")]
        public string Label { get; set; }

        [JsonProperty("location")]
        public string Location { get; set; }

        [JsonProperty("mid")]
        public string MediaId { get; set; }
    }
}
