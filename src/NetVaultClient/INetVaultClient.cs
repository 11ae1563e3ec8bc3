/*
 * Declares a disposable client for one server, identified by Id and Uri. It covers device and
 * library setup, plugin browsing, selection and target sets, job definitions and runs, job
 * monitoring, and media queries. A backup follows a chain whose types match: BrowsePluginHierarchy
 * returns a PluginTree, CreateBackupSet stores that tree under a name, and CreateBackupJob names
 * that set and a target set. A restore browses a SaveSet with BrowseSaveSetPluginHierarchy, passes
 * the tree and a save-set id to CreateRestoreSet, and then calls CreateRestoreJob. The stop,
 * abort, progress, phase-status, log and media-list calls each need a job id together with an
 * instance id.
 */
using Replay.Common.Implementation.NetVaultClient.Contracts;
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace Replay.Common.Implementation.NetVaultClient
{
	public interface INetVaultClient : IDisposable
	{
		UInt32 Id { get; }
		Uri Uri { get; }
		void Ping();

		void CreateVirtualTypeLibrary(VirtualTapeLibrary library);
		void CreateSingleVirtualDiskDevice(VirtualDiskDevice device);

		IEnumerable<StorageDevice> GetAvailableStorageDevices(string machine);

		/// <summary>
		/// deviceType defaults to null when omitted, so a caller can leave the device type open.
		/// </summary>
		IEnumerable<StorageDevice> GetAvailableDrive(String machine, String deviceType = null);

		void AddDeviceToServer(StorageDevice device);

		[SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "It's ok")]
		IEnumerable<Device> GetDevices();

		[SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "It's ok")]
		IEnumerable<DriveInfo> GetDriveInfo();

		IEnumerable<DriveInfo> GetDriveInfo(string machine, string path);

		void DeleteDevice(string libraryId);

		[SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "It's ok")]
		IEnumerable<PhysicalClient> GetBackupSetPhysicalClients();

		IEnumerable<PluginDescription> GetPluginInterfaceTable(string machineName);

		PluginDescription GetPlugin(int id);

		/// <summary>
		/// selectedNode defaults to null. The same optional node parameter appears on the save-set
		/// browse below.
		/// </summary>
		PluginTree BrowsePluginHierarchy(string machine, PluginDescription plugin,
			PluginTreeNode selectedNode = null);

		PluginTree BrowseSaveSetPluginHierarchy(string machine, SaveSet saveSet, PluginTreeNode selectedNode = null);

		void CreateBackupSet(string name, PluginTree tree);
		void CreateRestoreSet(string name, PluginTree tree, Int64 saveSetId);
		void CreateTargetSet(CreateTargetSet targetSet);
		/// <summary>
		/// SelectionSetType includes TargetSet, so a target set can be addressed here by type as
		/// well as through DeleteTargetSet.
		/// </summary>
		void DeleteSelectionSet(string name, SelectionSetType type);
		void DeleteTargetSet(string name);
		IEnumerable<SelectionSet> GetSelectionSets(SelectionSetType type);

		[SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "It's ok")]
		IEnumerable<TargetSet> GetTargetSets();

		Int64 CreateBackupJob(string name, string selectionSet, string targetSetName);

		/// <summary>
		/// targetSetName is optional here but required for CreateBackupJob.
		/// </summary>
		Int64 CreateRestoreJob(string name, string selectionSet, string targetSetName = null);

		Int64 CreateBackupMetadataJob(string name, string selectionSet, string targetSet,
			string schedule);

		IEnumerable<SaveSet> GetSaveSets(string machineName);
		IEnumerable<SaveSet> GetSaveSetsOnMedia(string mediaId);
		IEnumerable<SaveSetMedia> GetMediaList(Int64 jobId, Int64 instanceId);

		[SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "It's ok")]
		IEnumerable<JobDefinition> GetJobDefinitions();

		Int64 RunJob(Int64 jobId);
		void StopJob(Int64 jobId, Int64 instanceId);
		void AbortJob(Int64 jobId, Int64 instanceId);
		Int64 GetTransferRate(Int64 jobId);
		Int64 GetTransferProgress(Int64 jobId, Int64 instanceId);
		JobPhaseStatus GetJobPhaseStatus(Int64 jobId, Int64 instanceId);
		IEnumerable<JobHistory> GetJobLog(Int64 jobId, Int64 instanceId);
		void DeleteJobDefinition(Int64 jobId);

		[SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "It's ok")]
		IEnumerable<BackupJobAdvancedOption> GetBackupJobAdvancedOptions();

		[SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "It's ok")]
		IEnumerable<RemovableMedia> GetMediaInfo();

		RemovableMedia GetMediaById(String mediaId);
		RemovableMedia GetMediaByBarcode(String barcode);
		Boolean IsMediaOnline(String mediaId);
		void RestartLibrary(String libraryId);
		void OnlineDevice(String driveId);
		void ScanDevice(String id);
		void ScanLibrary(String id);
	}
}
