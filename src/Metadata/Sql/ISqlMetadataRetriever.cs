/*
 * Declares accessors over SQL Server Management Objects, in nested steps. Server-level facts come
 * from a Server, and database facts come from each Database it lists. File-group facts come from
 * each FileGroup of a database, followed by data files, log files and roles. Each step takes an
 * object returned by the step before it. The alias directives settle name clashes: DataFile,
 * LogFile and Role are the project's contract types, while FileGroup is the SMO type.
 */
using System;
using System.Collections.Generic;
using Microsoft.SqlServer.Management.Smo;
using Replay.Common.Contracts.Metadata.Sql.Base;
using DataFile = Replay.Common.Contracts.Metadata.Sql.Base.DataFile;
using LogFile = Replay.Common.Contracts.Metadata.Sql.Base.LogFile;
using Role = Replay.Common.Contracts.Metadata.Sql.Base.Role;
using FileGroup = Microsoft.SqlServer.Management.Smo.FileGroup;

namespace Replay.Common.Implementation.Metadata.Sql
{
	public interface ISqlMetadataRetriever
	{
		string GetVersionNumber(Server sqlInstance);
		string GetInstallPath(Server sqlInstance);
		/// <summary>
		/// The cluster and edition flags are nullable, so callers must handle null as well as true
		/// and false.
		/// </summary>
		Boolean? GetIsCluster(Server sqlInstance);
		Boolean? GetIsExpress(Server sqlInstance);
		string GetSqlVirtualServerName(Server sqlInstance);

		IEnumerable<Database> GetDatabases(Server sqlInstance);

		Int32 GetDatabaseId(Database sqlDatabase);
		string GetDatabaseName(Database sqlDatabase);
		Boolean GetIsDatabaseOnline(Database sqlDatabase);
		Boolean GetIsDatabaseAccessible(Database sqlDatabase);
		Boolean GetIsDatabaseSystemObject(Database sqlDatabase);
		Boolean GetIsDatabaseDeleted(Database sqlDatabase);

		IEnumerable<FileGroup> GetDatabaseFileGroups(Database sqlDatabase);

		Int32 GetFileGroupId(FileGroup sqlFileGroup);
		string GetFileGroupName(FileGroup sqlFileGroup);
		Boolean GetFileGroupIsDefault(FileGroup sqlFileGroup);
		Boolean GetFileGroupIsFileStream(FileGroup sqlFileGroup);

		IEnumerable<DataFile> GetSqlDataFiles(FileGroup sqlFileGroup);

		IEnumerable<LogFile> GetSqlDatabaseLogFileNames(Database sqlDatabase);

        IEnumerable<Role> GetDatabaseRoles(Database sqlDatabase);
    }
}
