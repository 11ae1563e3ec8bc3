/*
 * Models a plugin tree response, which holds a success flag and a PluginTree. The PluginTree keeps
 * its nodes in TreeData, plus a plugin and a machine name that are excluded from JSON and filled
 * in by callers. Deserialized nodes only have downward Children links. LinkNodes must run before
 * anything reads ParentNode, and Tree.BuildPaths depends on those links to fill FullPath.
 */
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using Newtonsoft.Json;
using Replay.Common.Implementation.NetVaultClient.Core;

namespace Replay.Common.Implementation.NetVaultClient.Contracts
{
    public class PluginTree
    {
        [SuppressMessage("Microsoft.Usage", "CA2227:CollectionPropertiesShouldBeReadOnly",
            Justification = "Required for deserialization")]
        public Tree TreeData { get; set; }

        [JsonIgnore]
        public PluginDescription Plugin { get; set; }

        [JsonIgnore]
        public string MachineName { get; set; }
    }

	public class PluginTreeNode
    {
        public string Path { get; set; }

        [SuppressMessage("Microsoft.Naming", "CA1721:PropertyNamesShouldNotMatchGetMethods",
            Justification = "It's ok here")]
        public long Type { get; set; }

        public bool Crossed { get; set; }
		
        public bool Ticked { get; set; }

        public string GuiTreeData { get; set; }

        public string Machine { get; set; }
		
        public string NameLiteral { get; set; }

		public string PluginInfo { get; set; }

        public string Relocate { get; set; }

		/// <summary>
		/// Children deserialize from the JSON field Nodes.
		/// </summary>
		[JsonProperty("Nodes")]
        public IEnumerable<PluginTreeNode> Children { get; set; }

        /// <summary>
        /// ParentNode and FullPath are never read from or written to JSON. LinkNodes fills
        /// ParentNode after loading, and Tree.BuildFullPath fills FullPath.
        /// </summary>
        [JsonIgnore]
        public PluginTreeNode ParentNode { get; set; }
        [JsonIgnore]
        public string FullPath { get; set; }

        /// <summary>
        /// Builds a node by hand with the given children. No parent links exist until LinkNodes
        /// runs.
        /// </summary>
        public static PluginTreeNode Create(string path, long type, params PluginTreeNode[] children)
        {
            return new PluginTreeNode { Path = path, Type = type, Children = children };
        }

        /// <summary>
        /// Recursively sets ParentNode on every descendant, depth first. A node with null Children
        /// ends the recursion, and the node it is called on keeps its own parent as it was.
        /// </summary>
        public void LinkNodes()
        {
            if (Children == null)
            {
                return;
            }

            foreach (PluginTreeNode child in Children)
            {
                child.ParentNode = this;
                child.LinkNodes();
            }
        }
    }

    public class PluginTreeResponse
    {
        public bool Success { get; set; }

        public PluginTree Tree { get; set; }
    }
}
