namespace Replay.Common.Implementation.NetVaultClient
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Dynamic;
    using System.Globalization;
    using System.Linq;
    using Contracts;
    using Core;

    internal partial class NetVaultClient : INetVaultClient, IDisposable
    {
        /// <summary>
        /// Gets the devices.
        /// </summary>
        /// <returns>A collection of devices.</returns>
        public IEnumerable<Device> GetDevices()
        {
            dynamic filter = new ExpandoObject();
            filter.classname = "NVBUDeviceLibrary";
            // Asks for a single snapshot with no follow-up updates.
            filter.updates = "none";
            return QueryData<Device>("Get", filter);
        }

        /// <summary>
        /// Gets the drive info.
        /// </summary>
        /// <returns>A collection of drives.</returns>
        public IEnumerable<DriveInfo> GetDriveInfo()
        {
            // Null machine and path leave the drive query unscoped.
            return GetDriveInfoInternal(null, null);
        }

        /// <summary>
        /// Gets the drive info with in the scope of the provided machine and path.
        /// </summary>
        /// <param name="machine">The machine.</param>
        /// <param name="path">The path.</param>
        /// <returns>A collection of drives.</returns>
        public IEnumerable<DriveInfo> GetDriveInfo(string machine, string path)
        {
            return GetDriveInfoInternal(machine, path);
        }

        /// <summary>
        /// Deletes the device.
        /// </summary>
        /// <param name="libraryId">The library id.</param>
        public void DeleteDevice(string libraryId)
        {
            dynamic filter = new ExpandoObject();
            filter.classname = "NVBUDeviceLibrary";
            filter.updates = "none";

            // The library id is the only key set, so the remove is aimed at that one library.
            var targetkeys = new TargetKey[]
            {
                new TargetKey() { LibraryId = libraryId } 
            };

            filter.targetkeys = targetkeys;
            // The result of the remove is discarded; any failure reaches the caller only as a
            // thrown exception.
            this.QueryData<QueryResult>("Remove", filter);
        }

        /// <summary>
        /// Gets the backup set physical clients.
        /// </summary>
        /// <returns>Collection of physical clients</returns>
        public IEnumerable<PhysicalClient> GetBackupSetPhysicalClients()
        {
            dynamic filter = new ExpandoObject();
            filter.classname = "NVBUPhysicalClient";
            // The server applies this filter expression, so only clients whose OSType is not
            // 'Workstation' come back.
            filter.filter = "(%OSType != 'Workstation')";
            filter.updates = "none";
            return this.QueryData<PhysicalClient>("get", filter);
        }

        /// <summary>
        /// Gets the PIT methods.
        /// </summary>
        /// <param name="machineName">Name of the machine.</param>
        /// <returns>Collection of plugin descriptions.</returns>
        public IEnumerable<PluginDescription> GetPluginInterfaceTable(string machineName)
        {
            dynamic filter = new ExpandoObject();
            filter.classname = "NVBUPhysicalClient";

            TargetKey[] targetkeys = new TargetKey[]
            {
                new TargetKey { Name = machineName }
            };

            filter.targetkeys = targetkeys;
            // The plugin table is asked for by machine name as the target key, and only the
            // response's tree is returned.
            var response = QuerySingle<PluginInterfaceTableResponse>("GetPITMethods", filter);
            var result = response.Tree;
            return result;
        }

        /// <summary>
        /// Gets the details of a plugin
        /// </summary>
        /// <param name="id">id of the plugin</param>
        /// <returns>a plugin description</returns>
        public PluginDescription GetPlugin(int id)
        {
            // Single throws when the local machine's table holds no plugin with this id, or more
            // than one; the lookup always uses Environment.MachineName, never a remote machine.
            return
                this.GetPluginInterfaceTable(Environment.MachineName).Single(x => x.PluginId == id);
        }

        /// <summary>
        /// Browses the plugin hierarchy.
        /// </summary>
        /// <param name="machine">The machine.</param>
        /// <param name="plugin">The plugin.</param>
        /// <param name="selectedNode">The selected node.</param>
        /// <returns>
        /// Collection of results.
        /// </returns>
        [SuppressMessage("StyleCop.CSharp.ReadabilityRules", "SA1115:ParameterMustFollowComma", Justification = "For better readability of tree nodes")]
        [SuppressMessage("StyleCop.CSharp.ReadabilityRules", "SA1117:ParametersMustBeOnSameLineOrSeparateLines", Justification = "For better readability of tree nodes")]
        public PluginTree BrowsePluginHierarchy(string machine, PluginDescription plugin, PluginTreeNode selectedNode)
        {
            if (selectedNode == null)
            {
                // With no node given, browsing starts from a root built from the machine, the
                // value 2 and the plugin's name and id, so the first call lists the plugin's top
                // level.
                selectedNode = PluginTreeNode.Create(
                    machine,
                    2,
                    PluginTreeNode.Create(
                        plugin.PluginName,
                        plugin.PluginId));
            }

            return this.ExecutePitMethod(machine, plugin, selectedNode, null);
        }

        [SuppressMessage("StyleCop.CSharp.ReadabilityRules", "SA1115:ParameterMustFollowComma", Justification = "For better readability of tree nodes")]
        [SuppressMessage("StyleCop.CSharp.ReadabilityRules", "SA1117:ParametersMustBeOnSameLineOrSeparateLines", Justification = "For better readability of tree nodes")]
        [SuppressMessage("StyleCop.CSharp.ReadabilityRules", "SA1118:ParameterMustNotSpanMultipleLines", Justification = "For better readability of tree nodes")]
        public PluginTree BrowseSaveSetPluginHierarchy(string machine, SaveSet saveSet, PluginTreeNode selectedNode)
        {
            if (selectedNode == null)
            {
                // For saveset 17 this builds the node name "(Saveset 17)"; invariant culture keeps
                // the digits the same on any locale.
                var name = string.Format(CultureInfo.InvariantCulture, "(Saveset {0})", saveSet.Id);
                // The default root nests the saveset node under the plugin node under the machine
                // node, so the browse starts inside the saved backup rather than at the live
                // plugin.
                selectedNode = PluginTreeNode.Create(
                    machine,
                    2,
                    PluginTreeNode.Create(
                        saveSet.PluginName,
                        saveSet.PluginId,
                        PluginTreeNode.Create(name, 1008001)));
            }

            // Passing the backup id makes the browse read the saved backup's contents, where
            // BrowsePluginHierarchy passes null.
            return this.ExecutePitMethod(machine, new PluginDescription(saveSet.PluginName, saveSet.PluginId), selectedNode, saveSet.BackupId);
        }
    }
}
