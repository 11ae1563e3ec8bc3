/*
 * Models the response that lists plugins: a success flag plus a sequence of plugin descriptions,
 * each with a name, a numeric id and a list of strings.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Replay.Common.Implementation.NetVaultClient.Contracts
{
    public class PluginDescription
    {
        public PluginDescription()
        {
        }

        /// <summary>
        /// Sets only the name and id; PitMethods stays null.
        /// </summary>
        public PluginDescription(string pluginName, long pluginId)
        {
            PluginName = pluginName;
            PluginId = pluginId;
        }

        /// <summary>
        /// The JSON fields Name and Type bind to PluginName and PluginId.
        /// </summary>
        [JsonProperty("Name")]
        public string PluginName { get; set; }

        public IEnumerable<string> PitMethods { get; set; }

        [JsonProperty("Type")]
        public long PluginId { get; set; }
    }

    public class PluginInterfaceTableResponse
    {
        public bool Success { get; set; }

        public IEnumerable<PluginDescription> Tree { get; set; }
    }
}
