using Replay.Common.Implementation.NetVaultClient.Contracts;

namespace Replay.Common.Implementation.NetVaultClient.Core
{
	/// <summary>
	/// Numeric codes are fixed by the backup server: 1xx before start, 2xx active, 3xx finished.
	/// They must not be renumbered.
	/// </summary>
	public enum PhaseStatus
	{
		/// <summary>No explicit phase status - waiting or not started.</summary>
		None = 0,
		/// <remarks>7-phase</remarks>
		Scheduled = 100,
		/// <remarks>obsolete 7.x</remarks>
		OnHold = 101,
		/// <remarks>obsolete 7.x</remarks>
		Deferred = 102,
		/// <summary>Ready to start - 7-phase</summary>
		Pending = 200,
		/// <summary>Phase is running (4.0, 7.x)</summary>
		Running = 202,
		/// <summary>Waiting for media (4.0, 7.x)</summary>
		WaitingForMedia = 203,
		/// <summary>Phase completed successfully - 7-phase</summary>
		Succeeded = 300,
		/// <summary>Completed with warnings - 7-phase</summary>
		Warnings = 301,
		/// <summary>Internal phase abort handshake step</summary>
		Aborted = 302,
		/// <summary>Phase stopped - 7-phase</summary>
		Stopped = 303,
		/// <summary>Internal failure condition - ignore - not used?</summary>
		Died = 304,
		/// <summary>Authentication or impersonation failed - 7-phase</summary>
		PermissionDenied = 305,
		/// <summary>Phase failed - 7-phase</summary>
		Failed = 306,
		/// <summary>More info: Some phases of the job will not run because a previous phase failed. -7-phase</summary>
		DidNotRun = 307
	}

	/// <summary>
	/// Plugin and node type ids are fixed values defined by the backup server. They are matched
	/// exactly.
	/// </summary>
	public static class NetVaultConstants
	{
		public const int FileSystemPluginId = 1099000;
		public const int NetVaultDatabasePluginId = 1010000;

		public const int FixedDrivesType = 1004013;
		public const int NetVaultDatabaseType = 1010001;
		public const int DriveNodeType = 1004003;
		public const int BrowseBackupNodeType = 1008001;
		/// <summary>
		/// Target set name used when a backup job is created without one.
		/// </summary>
		public const string DefaultTargetSetNameForBackupJob = "Default Backup Target Options";
        public const string DefaultUserName = "default";
        /// <summary>
        /// Port used when a server URI does not give one.
        /// </summary>
        public const int DefaultPort = 8443;

    }
}
