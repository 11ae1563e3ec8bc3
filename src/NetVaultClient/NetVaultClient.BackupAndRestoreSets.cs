/*
 * Creates backup and restore selection sets for a plugin tree. Each method fills an ExpandoObject
 * with request fields and passes it to QuerySingle under the "CreateSelectionSet" name. Both
 * methods share the same base fields, taken from the PluginTree. Restore adds a save set id, an
 * option string and a target client.
 */
using System;
using System.Dynamic;
using System.Runtime.Serialization.Json;
using Replay.Common.Contracts;
using Replay.Common.Implementation.NetVaultClient.Contracts;
using Replay.Common.Implementation.NetVaultClient.Core;
using Newtonsoft.Json;

namespace Replay.Common.Implementation.NetVaultClient
{
    internal partial class NetVaultClient : INetVaultClient, IDisposable
    {
        /// <summary>
        /// Both tree and tree.Plugin are dereferenced, so a null for either throws before any
        /// request is sent.
        /// </summary>
        public void CreateBackupSet(string name, PluginTree tree)
        {
            dynamic backupDialogData = new ExpandoObject();
            backupDialogData.classname = "NVBUDatabaseService";
            backupDialogData.client = tree.MachineName;
            backupDialogData.name = name;
            backupDialogData.type = "backup";
            backupDialogData.plugin = tree.Plugin.PluginName;
            backupDialogData.pluginid = tree.Plugin.PluginId;
            backupDialogData.targetkeys = new[] { new TargetKey { CreationClassName = "NVBUDatabaseService" } };
            backupDialogData.Path = tree.TreeData;
            // The returned QueryResult is discarded, so this method never inspects the outcome of
            // the call.
            QuerySingle<QueryResult>("CreateSelectionSet", backupDialogData);
        }

        public void CreateRestoreSet(string name, PluginTree tree, long saveSetId)
        {
            dynamic restoreDialogData = new ExpandoObject();
            restoreDialogData.classname = "NVBUDatabaseService";
            restoreDialogData.client = tree.MachineName;
            restoreDialogData.name = name;
            restoreDialogData.type = "restore";
            restoreDialogData.plugin = tree.Plugin.PluginName;
            restoreDialogData.pluginid = tree.Plugin.PluginId;
            restoreDialogData.targetkeys = new[] { new TargetKey { CreationClassName = "NVBUDatabaseService" } };
            restoreDialogData.Path = tree.TreeData;
            // The options are sent verbatim as one comma-separated string, not as separate fields.
            restoreDialogData.restoreoptionsspec = "132=, 121=, 114=false, 123=false, 107=true, 105=true";
            restoreDialogData.saveset = saveSetId;
            // The restore target is the machine that the tree was read from.
            restoreDialogData.targetclient = tree.MachineName;
            QuerySingle<QueryResult>("CreateSelectionSet", restoreDialogData);
        }
    }
}
