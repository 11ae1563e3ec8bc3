/*
 * Builds the JSON-RPC 2.0 request envelope, made of the version, the method name, a numeric id and
 * the parameters, each under its lowercase JSON name.
 */
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Replay.Common.Implementation.NetVaultClient.Core
{
    public class NetVaultRequest
    {
        public NetVaultRequest(string method, uint id)
        {
            // The version is always 2.0, so callers supply only the method, the id and any params.
            JsonRpc = "2.0";

            Method = method;
            Id = id;
        }

        [JsonProperty("jsonrpc")]
        public string JsonRpc { get; set; }

        [JsonProperty("method")]
        public string Method { get; set; }

        [JsonProperty("id")]
        public uint Id { get; set; }

        /// <summary>
        /// Any object can go here. It is serialized by its runtime type, so its own property names
        /// become the parameter names.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Params",
            Justification = "It's correct name")]
        [JsonProperty("params")]
        public object Params { get; set; }
    }
}
