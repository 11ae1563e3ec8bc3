/*
 * Holds the top-level nodes of a plugin tree and works out each node's full path from the Path
 * segments on the way down. BuildPaths first links parents, then finds the single host or
 * container node and walks its subtree top-down. Because of that order, a parent's FullPath is
 * always set before its children read it. Nodes outside that subtree get no FullPath. Flatten
 * returns every node in depth-first pre-order.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using Replay.Common.Implementation.NetVaultClient.Contracts;
using Replay.Common.Implementation.Utilities.CollectionAlgorithms;

namespace Replay.Common.Implementation.NetVaultClient.Core
{
    [SuppressMessage("Microsoft.Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix", Justification = "It's ok")]
    public class Tree : Collection<PluginTreeNode>
    {
        public void BuildPaths()
        {
            // Must come first, because BuildFullPath reads ParentNode.
            LinkNodes();

            const long hostTypeCode = 1004013;
            const long containerTypeCode = 1008001;

            // Single throws if the tree has no host or container node, or more than one.
            PluginTreeNode hostNode =
                Flatten().Single(node => node.Type == hostTypeCode || node.Type == containerTypeCode);

            if (hostNode.Children != null)
            {
                hostNode.Children.ForEach(BuildFullPath);
            }
        }

        public IEnumerable<PluginTreeNode> Flatten()
        {
            List<PluginTreeNode> list = new List<PluginTreeNode>();

            Flatten(this, list);

            return list;
        }

        public void LinkNodes()
        {
            this.ForEach(node => node.LinkNodes());
        }

        /// <summary>
        /// Each node is added before its children, so the list is in pre-order.
        /// </summary>
        private void Flatten(IEnumerable<PluginTreeNode> nodes, IList<PluginTreeNode> list)
        {
            foreach (PluginTreeNode node in nodes)
            {
                list.Add(node);

                if (node.Children != null)
                {
                    Flatten(node.Children, list);
                }
            }
        }

        /// <summary>
        /// Recurses top-down, so the parent's FullPath is already set when a child reads it.
        /// </summary>
        private void BuildFullPath(PluginTreeNode node)
        {
            const long hostTypeCode = 1004013;
            const long containerTypeCode = 1008001;

            // A node with no parent, or whose parent is a host or container node, starts again
            // from its own Path.
            bool hasValidParent = node.ParentNode != null && node.ParentNode.Type != hostTypeCode &&
                                  node.ParentNode.Type != containerTypeCode;
            // A drive-style parent such as C: gets a separator first, so a child Data becomes
            // C:\Data rather than the drive-relative C:Data that Path.Combine alone would give.
            node.FullPath = hasValidParent
                ? System.IO.Path.Combine(
                    node.ParentNode.FullPath.EndsWith(":", System.StringComparison.Ordinal)
                        ? node.ParentNode.FullPath + System.IO.Path.DirectorySeparatorChar
                        : node.ParentNode.FullPath,
                    node.Path)
                : node.Path;

            if (node.Children != null)
            {
                node.Children.ForEach(BuildFullPath);
            }
        }
    }
}
