/*
 * Reads SQL Server instance, database, file group and file metadata from SMO objects. Each getter
 * wraps its property access in GetSingleMetadataValue, which trace-logs any exception with a
 * localized message and rethrows it unchanged. Callers therefore get the original exception type,
 * while the log records which piece of metadata failed. File sizes are converted from SMO's
 * 1024-byte units to bytes, and database listings skip snapshots. GetFullTextCatalogs handles
 * errors differently: it turns an unsupported full-text feature into an empty result instead of
 * rethrowing.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using Replay.Common.Contracts.Metadata.Sql.Base;
using Replay.Logging;
using DataFile = Replay.Common.Contracts.Metadata.Sql.Base.DataFile;
using LogFile = Replay.Common.Contracts.Metadata.Sql.Base.LogFile;
using FileGroup = Microsoft.SqlServer.Management.Smo.FileGroup;
using FullTextCatalog = Microsoft.SqlServer.Management.Smo.FullTextCatalog;

namespace Replay.Common.Implementation.Metadata.Sql
{
    public class SqlMetadataRetriever : ISqlMetadataRetriever
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private const ulong BytesInLogFileUnit = 1024; // the measure indicating how many bytes are in each unit of log file size - see link: http://msdn.microsoft.com/en-us/library/microsoft.sqlserver.management.smo.logfile.size.aspx
        private const ulong BytesInDataFileUnit = 1024; // the measure indicating how many bytes are in each unit of data file size - see link: http://msdn.microsoft.com/en-us/library/microsoft.sqlserver.management.smo.datafile.size.aspx

        public string GetVersionNumber(Server sqlInstance)
        {
            return GetSingleMetadataValue(() => sqlInstance.VersionString, MetadataLocalization.FailedToGetMssqlInstanceVersionNumber);
        }

        public string GetInstallPath(Server sqlInstance)
        {
            return GetSingleMetadataValue(() => sqlInstance.InstallDataDirectory, MetadataLocalization.FailedToGetMssqlInstanceInstallPath);
        }

        public bool? GetIsCluster(Server sqlInstance)
        {
            return GetSingleMetadataValue(() => sqlInstance.IsClustered, MetadataLocalization.FailedToGetWhetherMssqlInstanceIsClustered);
        }

        public bool? GetIsExpress(Server sqlInstance)
        {
            // True only when the engine edition is Express; this code never yields null, since the
            // wrapper either returns a bool or throws.
            return GetSingleMetadataValue(() => sqlInstance.EngineEdition == Edition.Express, MetadataLocalization.FailedToGetWhetherMssqlInstanceIsExpressEdition);
        }

        public string GetSqlVirtualServerName(Server sqlInstance)
        {
            return GetSingleMetadataValue(() => (string)null, MetadataLocalization.FailedToGetMssqlInstanceVirtualServerName);
        }

        /// <summary>
        /// Builds the list eagerly inside the wrapper, so errors while enumerating Databases are
        /// logged with this message. A null Databases collection yields an empty list, and items
        /// that are not Database objects or are snapshots are dropped.
        /// </summary>
        public IEnumerable<Database> GetDatabases(Server sqlInstance)
        {
            return GetSingleMetadataValue(() =>
                                              {
                                                  var collection = new Collection<Database>();
                                                  if (sqlInstance.Databases != null)
                                                  {
                                                      foreach (var database in sqlInstance.Databases)
                                                      {
                                                          var sqlDatabase = database as Database;
                                                          if (sqlDatabase != null && !sqlDatabase.IsDatabaseSnapshot)
                                                              collection.Add(sqlDatabase);
                                                      }
                                                  }
                                                  return (IEnumerable<Database>)collection;
                                              }, MetadataLocalization.FailedToGetMssqlInstanceDatabases);
        }

        public int GetDatabaseId(Database sqlDatabase)
        {
            return GetSingleMetadataValue(() => sqlDatabase.ID, MetadataLocalization.FailedToGetMssqlDatabaseId);
        }

        public string GetDatabaseName(Database sqlDatabase)
        {
            return GetSingleMetadataValue(() => sqlDatabase.Name, MetadataLocalization.FailedToGetMssqlDatabaseName);
        }

        public bool GetIsDatabaseOnline(Database sqlDatabase)
        {
            // Status is a flags value: the database counts as online unless the Offline flag is
            // set, whatever other flags accompany it.
            return GetSingleMetadataValue(() => !sqlDatabase.Status.HasFlag(DatabaseStatus.Offline), MetadataLocalization.FailedToGetMssqlDatabaseStatus);
        }

        public bool GetIsDatabaseAccessible(Database sqlDatabase)
        {
            return GetSingleMetadataValue(() => sqlDatabase.IsAccessible, MetadataLocalization.FailedToGetMssqlDatabaseIsAccessible);
        }

        public bool GetIsDatabaseSystemObject(Database sqlDatabase)
        {
            return GetSingleMetadataValue(() => sqlDatabase.IsSystemObject, MetadataLocalization.FailedToGetMssqlDatabaseIsSystemObject);
        }

        public bool GetIsDatabaseDeleted(Database sqlDatabase)
        {
            // Both Dropped and ToBeDropped count as deleted, so an object only marked for dropping
            // already reports true.
            return GetSingleMetadataValue(() => sqlDatabase.State == SqlSmoState.Dropped ||
                                                sqlDatabase.State == SqlSmoState.ToBeDropped, MetadataLocalization.FailedToGetMssqlDatabaseState);
        }

        /// <summary>
        /// Returns an empty list when the database has no log files. Each file is mapped through
        /// its own wrapper, so a failure on one file is logged with the file-name message and
        /// rethrown, ending the whole call.
        /// </summary>
        public IEnumerable<LogFile> GetSqlDatabaseLogFileNames(Database sqlDatabase)
        {
            var logFiles = new List<LogFile>();
            // Cast is deferred, so this wrapper covers only obtaining LogFiles; the files
            // themselves are read later by Count() and the Select below.
            var sqlLogFiles = GetSingleMetadataValue(() => sqlDatabase.LogFiles.Cast<Microsoft.SqlServer.Management.Smo.LogFile>(), MetadataLocalization.FailedToGetMssqlDatabaseLogFiles);
            if (sqlLogFiles != null && sqlLogFiles.Count() > 0)
            {
                // Size is multiplied by 1024 and the product cast to ulong: a Size of 512 becomes
                // 524288 bytes, and a fractional product is truncated by the cast.
                logFiles.AddRange(sqlLogFiles
                                      .Select(log => GetSingleMetadataValue(() => new LogFile
                                                                                      {
                                                                                          Path = log.FileName,
                                                                                          Size = (ulong)(log.Size * BytesInLogFileUnit)
                                                                                      },
                                                                            MetadataLocalization.FailedToGetLogFileName))
                                      .Where(logFile => logFile != null));
            }

            return logFiles;
        }

        /// <summary>
        /// Follows the same eager pattern as GetDatabases: null FileGroups gives an empty
        /// collection, and items that are not FileGroup objects are skipped.
        /// </summary>
        public IEnumerable<FileGroup> GetDatabaseFileGroups(Database sqlDatabase)
        {
            return GetSingleMetadataValue(() =>
                                              {
                                                  var fileGroups = new Collection<FileGroup>();
                                                  if (sqlDatabase.FileGroups != null)
                                                  {
                                                      foreach (var item in sqlDatabase.FileGroups)
                                                      {
                                                          var fileGroup = item as FileGroup;

                                                          if (fileGroup != null)
                                                              fileGroups.Add(fileGroup);
                                                      }
                                                  }
                                                  return (IEnumerable<FileGroup>)fileGroups;
                                              }, MetadataLocalization.FailedToGetFileGroups);
        }

        public int GetFileGroupId(FileGroup sqlFileGroup)
        {
            return GetSingleMetadataValue(() => sqlFileGroup.ID, MetadataLocalization.FailedToGetFileGroupId);
        }

        public string GetFileGroupName(FileGroup sqlFileGroup)
        {
            return GetSingleMetadataValue(() => sqlFileGroup.Name, MetadataLocalization.FailedToGetFileGroupName);
        }

        public bool GetFileGroupIsDefault(FileGroup sqlFileGroup)
        {
            return GetSingleMetadataValue(() => sqlFileGroup.IsDefault, MetadataLocalization.FailedToGetFileGroupDefaultNess);
        }

        public bool GetFileGroupIsFileStream(FileGroup sqlFileGroup)
        {
            return GetSingleMetadataValue(() => sqlFileGroup.IsFileStream, MetadataLocalization.FailedToGetFileGroupFileStreamNess);
        }

        /// <summary>
        /// Mirrors GetSqlDatabaseLogFileNames for data files and also records whether each file is
        /// the primary file; with BytesInDataFileUnit, a Size of 2048 gives 2097152 bytes.
        /// </summary>
        public IEnumerable<DataFile> GetSqlDataFiles(FileGroup sqlFileGroup)
        {
            var dataFiles = new List<DataFile>();
            // Deferred as in GetSqlDatabaseLogFileNames: Any() and Select enumerate Files after
            // this wrapper has returned.
            var sqlDataFiles = GetSingleMetadataValue(() => sqlFileGroup.Files.Cast<Microsoft.SqlServer.Management.Smo.DataFile>(), MetadataLocalization.FailedToGetListOfFilesWithinFileGroup);
            if (sqlDataFiles != null && sqlDataFiles.Any())
            {
                dataFiles.AddRange(sqlDataFiles.Select(file => GetSingleMetadataValue(() => new DataFile
                                                                                                {
                                                                                                    Path = file.FileName,
                                                                                                    IsPrimary = file.IsPrimaryFile,
                                                                                                    Size = (ulong)(file.Size * BytesInDataFileUnit)
                                                                                                },
                                                                                      MetadataLocalization.FailedToGetFileName))
                                               .Where(dataFile => dataFile != null));
            }
            return dataFiles;
        }

        /// <summary>
        /// The Select is deferred, so roles are read when the caller enumerates the result, outside
        /// the wrapper's logging.
        /// </summary>
        public IEnumerable<Role> GetDatabaseRoles(Database sqlDatabase)
        {
            return GetSingleMetadataValue(() => sqlDatabase.Roles.Cast<DatabaseRole>().Select(x => new Role { Name = x.Name }),
                                          MetadataLocalization.FailedToGetMssqlDatabaseIsSystemObject);
        }

        /// <summary>
        /// Public and static, unlike the other getters, and not routed through
        /// GetSingleMetadataValue, so that UnsupportedFeatureException can be handled separately
        /// from other errors.
        /// </summary>
        public static IEnumerable<FullTextCatalog> GetFullTextCatalogs(Database sqlDatabase)
        {
            IEnumerable<FullTextCatalog> fullTextCatalogs;

            try
            {
                //sqlDatabase.FullTextCatalogs can throw the exception if full-text is not supported.
                fullTextCatalogs = sqlDatabase.FullTextCatalogs.Cast<FullTextCatalog>();
            }
            catch (UnsupportedFeatureException)
            {
                _logger.Warn("Full-text is not supported on this edition of SQL Server.");
                // An edition without full-text support yields an empty sequence rather than an
                // error.
                return Enumerable.Empty<FullTextCatalog>();
            }
            catch (Exception ex)
            {
                _logger.TraceException(ex, "Failed to get the MSSQL database full-text catalogs");

                // Any other failure is trace-logged and rethrown with its stack trace intact.
                throw;
            }

            // The Cast result is deferred, so catalogs are enumerated by the caller, and any error
            // during that enumeration escapes without this method's logging.
            return fullTextCatalogs;
        }

        /// <summary>
        /// Runs the retrieval function and returns its value. On any exception it logs at trace
        /// level with errorMessage and rethrows via throw;, keeping the original stack; it never
        /// swallows an error or substitutes a default.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "This is an exception handling wrapper. It should handle all of the exceptions")]
        private static T GetSingleMetadataValue<T>(Func<T> retrivalFunction, string errorMessage)
        {
            try
            {
                return retrivalFunction.Invoke();
            }
            catch (Exception ex)
            {
                _logger.TraceException(ex, errorMessage);
                throw;
            }
        }
    }
}
