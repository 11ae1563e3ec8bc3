/*
 * Pairs a selection set name with its Tree of plugin nodes. The public setter lets the JSON reader
 * assign the tree, and Tree.BuildPaths fills node paths after loading.
 */
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;
using Replay.Common.Implementation.NetVaultClient.Core;

namespace Replay.Common.Implementation.NetVaultClient.Contracts
{
    public class SelectionSet
    {
        [JsonProperty("setname")]
        public string SetName { get; set; }

        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly",
            Justification = "Required for deserialization")]
        [JsonProperty("tree")]
        public Tree Tree { get; set; }
    }
}
