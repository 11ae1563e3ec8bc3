#region

using Replay.Common.Implementation.NetVaultClient.Contracts;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Globalization;

#endregion

namespace Replay.Common.Implementation.NetVaultClient
{
    /// <summary>
    /// Replay specific implementation of NetVault client.
    /// </summary>
    internal partial class NetVaultClient : INetVaultClient, IDisposable
    {
        /// <summary>
        /// Retrieves the specified selection set from the system.
        /// </summary>
        /// <param name="type">
        /// The type.
        /// </param>
        /// <returns>
        /// Selection sets.
        /// </returns>
        public IEnumerable<SelectionSet> GetSelectionSets(SelectionSetType type)
        {
            dynamic obj = new ExpandoObject();
            obj.classname = "NVBUSelectionSet";
            obj.settype = GetSelectionSetType(type);
            // Asks for the current state only, with no update tracking, as the save-set query also
            // does.
            obj.updates = "none";

            return QueryData<SelectionSet>("get", obj);
        }

        /// <summary>
        /// Retrieves target sets from the system.
        /// </summary>
        /// <returns>
        /// Target sets.
        /// </returns>
        public IEnumerable<TargetSet> GetTargetSets()
        {
            dynamic obj = new ExpandoObject();
            obj.classname = "NVBUBackupTargetSet";
            // Only the set name and the autocreated flag are requested for each target set.
            obj.fields = new[] { "SetName", "autocreated" };

            return QueryData<TargetSet>("get", obj);
        }

        /// <summary>
        /// Deletes the selection set.
        /// </summary>
        /// <param name="name">The name.</param>
        /// <param name="type">Type of the selection set.</param>
        public void DeleteSelectionSet(string name, SelectionSetType type)
        {
            dynamic identifier = new ExpandoObject();
            identifier.CreationClassName = "NVBUDatabaseService";
            identifier.SetName = name;
            identifier.type = GetSelectionSetType(type);

            dynamic selectionSet = new ExpandoObject();
            selectionSet.classname = "NVBUSelectionSet";
            // The selection set is identified by a composite key of owning class, set name and
            // type, wrapped in an array of target keys.
            selectionSet.targetkeys = new object[] { identifier };

            // The result of the delete call is discarded, so this method returns nothing to say
            // whether a set was removed.
            QuerySingle<QueryResult>("DeleteSelectionSet", selectionSet);
        }

        /// <summary>
        /// Creates the backup job.
        /// </summary>
        /// <param name="name">
        /// The name.
        /// </param>
        /// <param name="selectionSet">
        /// The selection set name.
        /// </param>
        /// <param name="targetSetName">
        /// The target set name.
        /// </param>
        /// <returns>
        /// The time created job as UTC.
        /// </returns>
        public long CreateBackupJob(string name, string selectionSet, string targetSetName)
        {
            var definition = new CreateJobDefinitionParams
            {
                Name = name,
                SelectionSet = selectionSet,
                Plugin = GetPlugin(1099000),
                Schedule = "Immediate",
                TargetSet = targetSetName ?? "Default Backup Target Options",
                JobId = -1,
                BackupOptionsSet = "Default Backup Options - File System - Windows",
                AdvancedOptionsSet = "Default Advanced Backup Options",
                Method = "CreateBackupJob"
            };

            return CreateJobDefinition(definition);
        }

        /// <summary>
        /// Creates the restore job.
        /// </summary>
        /// <param name="name">
        /// The name.
        /// </param>
        /// <param name="selectionSet">
        /// The selection set name.
        /// </param>
        /// <param name="targetSetName">
        /// The target set name.
        /// </param>
        /// <returns>
        /// The time created job as UTC.
        /// </returns>
        public long CreateRestoreJob(string name, string selectionSet, string targetSetName)
        {
            var definition = new CreateJobDefinitionParams
            {
                Name = name,
                Plugin = GetPlugin(1099000),
                Schedule = "Immediate",
                SelectionSet = selectionSet,
                AdvancedOptionsSet = "Restore from selected backup",
                SourceSet = "Any Device",
                TargetClient = Environment.MachineName,
                Method = "CreateRestoreJob"
            };

            return CreateJobDefinition(definition);
        }

        /// <summary>
        /// Schedules a backup of the server's own catalog using the database plugin and the
        /// caller's schedule string, unlike the backup and restore jobs, which are always
        /// immediate. It is created as a backup job.
        /// </summary>
        public long CreateBackupMetadataJob(string name, string selectionSet, string targetSet, string schedule)
        {
            var definition = new CreateJobDefinitionParams
            {
                Name = name,
                Plugin = GetPlugin(1010000),
                Schedule = schedule,
                SelectionSet = selectionSet,
                TargetSet = targetSet,
                JobId = -1,
                BackupOptionsSet = "Default Backup Options - NetVault Databases - Windows",
                AdvancedOptionsSet = "Default Advanced Backup Options",
                Method = "CreateBackupJob"
            };

            return CreateJobDefinition(definition);
        }

        /// <summary>
        /// Gets the save sets for the specified machine.
        /// </summary>
        /// <param name="machineName">
        /// The NetVault client to search for.
        /// </param>
        /// <returns>
        /// Collection of save set that match the query.
        /// </returns>
        public IEnumerable<SaveSet> GetSaveSets(string machineName)
        {
            dynamic obj = new ExpandoObject();
            obj.classname = "NVBUBackup";
            // The query returns at most 5000 stored backups per call, so a machine with more than
            // that gets only part of its list.
            obj.limit = 5000;
            obj.updates = "none";
            // Single quotes are doubled so that a machine name containing an apostrophe stays
            // inside the quoted literal of the where clause, which is formatted with the invariant
            // culture. A null machine name formats as an empty string, giving clientname=''.
            obj.where = string.Format(CultureInfo.InvariantCulture, "clientname='{0}'", machineName?.Replace("'", "''"));

            return QueryData<SaveSet>("Get", obj);
        }
    }
}
