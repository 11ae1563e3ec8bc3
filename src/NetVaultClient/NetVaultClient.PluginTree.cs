/*
 * Builds a dynamic ExecutePITMethod request for a machine's plugin, reduces the selected node's
 * ancestors to one root-down path, sends it through QuerySingle and returns the response tree
 * stamped with the plugin and machine name.
 */
namespace Replay.Common.Implementation.NetVaultClient
{
    #region ReSharper Directives
    #endregion

    using System;
    using System.Dynamic;

    using Replay.Common.Implementation.NetVaultClient.Contracts;
    using Replay.Common.Implementation.NetVaultClient.Core;

    /// <summary>
    /// Implementation of NetVaultClient interface
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage(
        "Microsoft.Maintainability",
        "CA1506:AvoidExcessiveClassCoupling",
        Justification = "It's ok")]
    internal partial class NetVaultClient : INetVaultClient, IDisposable
    {
        private PluginTree ExecutePitMethod(
            string machineName,
            PluginDescription plugin,
            PluginTreeNode selectedNode,
            string backupId = null)
        {
            dynamic request = new ExpandoObject();
            request.classname = "NVBUPhysicalClient";
            request.updates = "none";
            request.targetkeys = new[] { new TargetKey { Name = machineName } };
            request.PluginName = plugin.PluginName;
            request.PluginId = plugin.PluginId;

            // A blank or whitespace backupId sends PitMethodId 1; otherwise the request names that
            // backup and the restore view.
            if (string.IsNullOrWhiteSpace(backupId))
            {
                request.PitMethodId = 1;
            }
            else
            {
                request.BackupID = backupId;
                request.View = "restore";
            }

            // Each parent's Children is overwritten with only the child on the path, so the
            // caller's nodes are changed and the request carries one branch.
            var node = selectedNode;
            while (node.ParentNode != null)
            {
                PluginTreeNode parent = node.ParentNode;

                parent.Children = new[] { node };
                node = parent;
            }

            // After the loop, node is the root.
            request.Path = new[] { node };

            // Because tree is dynamic, the property sets and LinkNodes bind at run time.
            dynamic tree = this.QuerySingle<PluginTreeResponse>("ExecutePITMethod", request).Tree;
            tree.Plugin = plugin;
            tree.MachineName = machineName;
            this.LinkNodes(tree.TreeData);
            return (PluginTree)tree;
        }
    }
}
