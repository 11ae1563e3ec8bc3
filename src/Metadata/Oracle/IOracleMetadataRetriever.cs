/*
 * Declares metadata queries that run over an OracleConnection the caller supplies. They cover
 * instance and database details, data, control, log and archived log files, and the first and last
 * log sequence numbers. They also cover privilege and backup-mode checks, pluggable databases,
 * backup size estimates, and SCN lookups. The four file-list calls also take a MetadataPathHelper.
 * The pluggable-database and container checks take a version string, so the instance version must
 * be known before those calls.
 */
using System;
using Oracle.ManagedDataAccess.Client;
using Replay.Common.Contracts.Metadata.Oracle;

namespace Replay.Common.Implementation.Metadata.Oracle
{
	public interface IOracleMetadataRetriever
	{
		OracleInstance GetInstance(OracleConnection oracleConnection);
		OracleDatabase GetDatabase(OracleConnection oracleConnection);
		OracleDataFileCollection GetDataFiles(OracleConnection oracleConnection, MetadataPathHelper metadataPathHelper);
		OracleControlFileCollection GetControlFiles(OracleConnection oracleConnection, MetadataPathHelper metadataPathHelper);
		OracleLogFileCollection GetLogFiles(OracleConnection oracleConnection, MetadataPathHelper metadataPathHelper);
		OracleArchiveLogFileCollection GetArchiveLogFiles(OracleConnection oracleConnection, MetadataPathHelper metadataPathHelper);
        long GetFirstLogFileSequenceNumber(OracleConnection oracleConnection);
        long GetLastLogFileSequenceNumber(OracleConnection oracleConnection);
		bool IsSysPrivileges(OracleConnection oracleConnection, string userName);
		bool IsBackupModeEnabled(OracleConnection oracleConnection);
		PluggableDatabaseCollection GetPluggableDatabases(OracleConnection oracleConnection, string instanceVersion);
		bool IsContainerDatabase(OracleConnection oracleConnection, string version);
        ulong GetEstimatedOracleBaseBackupMaxSize(OracleConnection oracleConnection);
        ulong GetEstimatedOracleIncrementalBackupMaxSize(OracleConnection oracleConnection);
        ulong GetEstimatedArchiveLogsBackupMaxSize(OracleConnection oracleConnection);

        long GetCurrentScn(OracleConnection oracleConnection);
        long GetScnOfNextArchivedLog(OracleConnection oracleConnection);
        /// <summary>
        /// Takes an SCN as a long, the type that GetCurrentScn and GetScnOfNextArchivedLog return,
        /// and maps it to a point in time.
        /// </summary>
        DateTime GetTimeByScn(OracleConnection oracleConnection, long scn);
    }
}
