/*
 * Reads metadata from an Oracle database over an open connection supplied by the caller and maps
 * it into contract objects. It covers the instance, the database, data, control, online and
 * archived log files, pluggable databases, SCN and log sequence values, and backup size estimates.
 * Each public method creates its own command and reader, maps rows by column ordinal, and for file
 * lists asks MetadataPathHelper for each file's volume. The connection is never opened or closed
 * here, so the caller must open it first and dispose of it afterwards. Most methods log and
 * rethrow failures, while IsContainerDatabase and the three size estimates log and return a
 * default instead. Private parse helpers turn Oracle status text into enums, and each helper falls
 * back to a fixed default value.
 */
using System;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using Oracle.ManagedDataAccess.Client;
using Oracle.ManagedDataAccess.Types;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Oracle;
using Replay.Common.Contracts.Metadata.Oracle.Enums;
using Replay.Logging;

namespace Replay.Common.Implementation.Metadata.Oracle
{
    /// <summary>
    /// Stateless apart from the shared static logger, so one instance can serve several
    /// connections, provided each connection is used by one caller at a time.
    /// </summary>
    public class OracleMetadataRetriever : IOracleMetadataRetriever
    {
        /// <summary>
        /// Shared by every method, including the static private helpers, to log a failure before it
        /// is rethrown or swallowed.
        /// </summary>
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private const string DefaultArchiveLogsDestinationPath = "USE_DB_RECOVERY_FILE_DEST";

        /// <summary>
        /// Passed as the third argument to GetVolumeNameByFileName for every file kind resolved in
        /// this class.
        /// </summary>
        private const string PathType = "Oracle";
        /// <summary>
        /// This constant and the next three are passed as the second argument to
        /// GetVolumeNameByFileName, so the helper is told which kind of file each path belongs to.
        /// </summary>
        private const string OracleLogFile = "Oracle log file";
        private const string OracleDataFile = "Oracle data file";
        private const string OracleControlFile = "Oracle control file";
        private const string OracleArchiveLogFile = "Oracle archived log file";

        /// <summary>
        /// Column order is relied on: GetPluggableDatabases reads ordinals 0 to 7 in exactly this
        /// order, with VSN at 6 and OPEN_MODE at 7. GUID is cast to VARCHAR so that
        /// reader.GetString(4) can read it. The join on DBID adds OPEN_MODE from v$pdbs to each
        /// DBA_PDBS row.
        /// </summary>
        private const string PluggubleDatabasesQuery = @"SELECT a.PDB_ID, a.PDB_NAME, a.DBID, a.CON_UID, CAST(a.GUID AS VARCHAR(50)), a.STATUS, a.VSN, b.OPEN_MODE FROM DBA_PDBS a INNER JOIN v$pdbs b ON a.DBID = b.DBID";

        /// <summary>
        /// Chosen when the instance version starts with 12.1.0.1. It is the same query without VSN,
        /// so OPEN_MODE moves to ordinal 6, and the reading code must stay in step with this column
        /// list.
        /// </summary>
        private const string PluggubleDatabasesQueryFor12cRelease1Early = @"SELECT a.PDB_ID, a.PDB_NAME, a.DBID, a.CON_UID, CAST(a.GUID AS VARCHAR(50)), a.STATUS, b.OPEN_MODE FROM DBA_PDBS a INNER JOIN v$pdbs b ON a.DBID = b.DBID";

        /// <summary>
        /// The :databaseId placeholder is bound by name to a PDB_ID value. The query returns the
        /// FILE_ID of every CDB_DATA_FILES row whose CON_ID equals that PDB_ID.
        /// </summary>
        private const string PluggableDatabaseDataFileIdsQuery = @"SELECT d.FILE_ID FROM DBA_PDBS p, CDB_DATA_FILES d WHERE p.PDB_ID = :databaseId AND d.CON_ID = p.PDB_ID";

        /// <summary>
        /// Estimate in megabytes: total datafile bytes minus total free space bytes, divided by
        /// 1024 twice. For example, 10,737,418,240 bytes of datafiles with 2,147,483,648 bytes free
        /// gives 8,589,934,592 bytes, which is 8192.
        /// </summary>
        private const string EstimateRmanBaseBackupMaxSizeQuery =
            @"SELECT ((select sum(bytes) from v$datafile) - (select sum(bytes) from dba_free_space))/1024/1024 FROM DUAL";

        /// <summary>
        /// Keeps the distinct (fno, bno, bct) rows of x$krcbit whose vertime is at least the
        /// curr_vertime of the matching x$krcfde row. It sums bct per file as blocks_changed, joins
        /// v$datafile on file# to get block_size, and sums blocks_changed times block_size in
        /// megabytes. For example, 1000 changed blocks of 8192 bytes is 8,192,000 bytes, or about
        /// 7.81 MB.
        /// </summary>
        private const string EstimateRmanIncrementalBackupMaxSizeQuery =
            @"select sum(blocks_changed * block_size)/1024/1024 from v$datafile join (select fno file#, sum(bct) blocks_changed from (select distinct fno, bno, bct from x$krcbit where vertime >= (select curr_vertime from x$krcfde where csno=x$krcbit.csno and fno=x$krcbit.fno)) group by fno order by 1) using(file#)";

        /// <summary>
        /// Sums blocks times block_size over every v$archived_log row, in megabytes. This includes
        /// rows with a NULL NAME, which GetArchiveLogFiles skips.
        /// </summary>
        private const string EstimateArchiveLogsBackupMaxSizeQuery =
            @"select sum(blocks * block_size)/1024/1024 from v$archived_log";

        /// <summary>
        /// The first major version with the multitenant architecture; the instance version's
        /// major number is compared with it, so 12c, 18c, 19c and later pass.
        /// </summary>
        private const string MultitenantArchitectureMinSupportedVersion = "12";

        /// <summary>
        /// Maps the first V$INSTANCE row and returns from inside the loop, so any further rows are
        /// never read. Null comes back only when the query yields no row. On failure, the host name
        /// is logged and the exception is rethrown.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "It's ok here!")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope",
            Justification = "Connection will be disposed in another place.")]
        public OracleInstance GetInstance(OracleConnection oracleConnection)
        {
            try
            {
                using (var command = new OracleCommand("SELECT INSTANCE_NUMBER, INSTANCE_NAME, VERSION, STATUS FROM V$INSTANCE", oracleConnection))
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // The index, name and version are read as non-null values. STATUS text
                        // goes through ParseInstanceStatus, which returns Unknown for any value it
                        // does not list.
                        var instance = new OracleInstance
                            {
                                Index = reader.GetInt32(0),
                                Name = reader.GetString(1),
                                Version = reader.GetString(2),
                                Status = ParseInstanceStatus(reader.GetString(3))
                            };

                        return instance;
                    }
                }
            }
            catch (Exception e)
            {
                _logger.ErrorException(e, "Failed to get Oracle database instance for agent: {0}.", oracleConnection.HostName);
                throw;
            }

            // Reached only when the reader produced no row at all.
            return null;
        }

        /// <summary>
        /// Builds one OracleDataFile for each V$DATAFILE row. With no rows, it returns an empty
        /// collection. On failure it logs the instance name and rethrows, so the caller never
        /// receives a partly filled collection.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "It's ok here!")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope",
            Justification = "Connection will be disposed in another place.")]
        public OracleDataFileCollection GetDataFiles(OracleConnection oracleConnection, MetadataPathHelper metadataPathHelper)
        {
            var dataFiles = new OracleDataFileCollection();

            try
            {
                using (var command = new OracleCommand("SELECT FILE#, NAME, BLOCK_SIZE, BYTES, STATUS FROM V$DATAFILE", oracleConnection))
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // FILE# is read as Int32, while BLOCK_SIZE and BYTES are read as Int64. An
                        // unlisted STATUS value, such as OFFLINE, becomes Unknown in
                        // ParseDataFileStatus.
                        var dataFile = new OracleDataFile
                            {
                                FileId = reader.GetInt32(0),
                                Path = reader.GetString(1),
                                BlockSize = reader.GetInt64(2),
                                FileSize = reader.GetInt64(3),
                                Status = ParseDataFileStatus(reader.GetString(4)),
                            };

                        // Path must already be set, so the volume is looked up after the object
                        // initializer runs.
                        dataFile.PathVolume = metadataPathHelper.GetVolumeNameByFileName(dataFile.Path, OracleDataFile, PathType);

                        dataFiles.Add(dataFile);
                    }
                }
            }
            catch (Exception e)
            {
                _logger.ErrorException(e, "Failed to get data files of Oracle database instance: {0}.", oracleConnection.InstanceName);
                throw;
            }

            return dataFiles;
        }

        /// <summary>
        /// Builds one OracleControlFile for each V$CONTROLFILE row and resolves each path's volume.
        /// Failures are logged with the instance name and rethrown.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "It's ok here!")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope",
            Justification = "Connection will be disposed in another place.")]
        public OracleControlFileCollection GetControlFiles(OracleConnection oracleConnection, MetadataPathHelper metadataPathHelper)
        {
            var controlFiles = new OracleControlFileCollection();

            try
            {
                using (
                    var command = new OracleCommand(
                        "SELECT NAME, IS_RECOVERY_DEST_FILE, BLOCK_SIZE, STATUS, FILE_SIZE_BLKS FROM V$CONTROLFILE", oracleConnection))
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // IsRecovery is true only for a case-insensitive YES. A NULL STATUS means
                        // Valid, and any non-null status means Invalid. FileSize is FILE_SIZE_BLKS
                        // times BLOCK_SIZE, so 1100 blocks of 16384 bytes gives 18,022,400 bytes.
                        var controlFile = new OracleControlFile
                            {
                                Path = reader.GetString(0),
                                IsRecovery = reader.GetString(1).Equals("YES", StringComparison.OrdinalIgnoreCase),
                                BlockSize = reader.GetInt64(2),
                                Status = reader.IsDBNull(3) ? OracleControlFileStatus.Valid : OracleControlFileStatus.Invalid,
                                FileSize = reader.GetInt64(4) * reader.GetInt64(2)
                            };

                        // Uses the Path set by the initializer above.
                        controlFile.PathVolume = metadataPathHelper.GetVolumeNameByFileName(controlFile.Path, OracleControlFile, PathType);

                        controlFiles.Add(controlFile);
                    }
                }
            }
            catch (Exception e)
            {
                _logger.ErrorException(e, "Failed to get control files of Oracle database instance: {0}.", oracleConnection.InstanceName);
                throw;
            }

            return controlFiles;
        }

        /// <summary>
        /// Builds one OracleLogFile for each V$LOGFILE member row, so a log group with two members
        /// yields two entries that share a GroupId. Failures are logged and rethrown.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "It's ok here!")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope",
            Justification = "Connection will be disposed in another place.")]
        public OracleLogFileCollection GetLogFiles(OracleConnection oracleConnection, MetadataPathHelper metadataPathHelper)
        {
            OracleLogFileCollection logFiles = new OracleLogFileCollection();

            try
            {
                using (var command = new OracleCommand("SELECT GROUP#, MEMBER, TYPE, STATUS, IS_RECOVERY_DEST_FILE FROM V$LOGFILE", oracleConnection))
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // TYPE ONLINE, in any case, maps to Online, and every other value maps to
                        // Archived. A NULL STATUS gives InUse. A non-null status is parsed, and
                        // any value other than INVALID, STALE or DELETED also ends up as InUse.
                        var logFile = new OracleLogFile
                            {
                                GroupId = reader.GetInt64(0),
                                Path = reader.GetString(1),
                                Type = reader.GetString(2).Equals("ONLINE", StringComparison.OrdinalIgnoreCase)
                                           ? OracleLogFileType.Online
                                           : OracleLogFileType.Archived,
                                Status = !reader.IsDBNull(3)
                                             ? ParseLogFileStatus(reader.GetString(3))
                                             : OracleLogFileStatus.InUse,
                                IsRecovery = reader.GetString(4).Equals("YES", StringComparison.OrdinalIgnoreCase),
                            };

                        // Resolved after construction because it needs the member path.
                        logFile.PathVolume = metadataPathHelper.GetVolumeNameByFileName(logFile.Path, OracleLogFile, PathType);

                        logFiles.Add(logFile);
                    }
                }
            }
            catch (Exception e)
            {
                _logger.ErrorException(e, "Failed to get log files of Oracle database instance: {0}.", oracleConnection.InstanceName);
                throw;
            }

            return logFiles;
        }

        /// <summary>
        /// Builds one OracleArchiveLogFile for each V$ARCHIVED_LOG row that has a name, and
        /// computes its byte size. Failures are logged with the instance name and rethrown.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "It's ok here!")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope",
            Justification = "Connection will be disposed in another place.")]
        public OracleArchiveLogFileCollection GetArchiveLogFiles(OracleConnection oracleConnection, MetadataPathHelper metadataPathHelper)
        {
            OracleArchiveLogFileCollection logFiles = new OracleArchiveLogFileCollection();

            try
            {
                using (var command = new OracleCommand("SELECT NAME, SEQUENCE#, BLOCKS, BLOCK_SIZE FROM V$ARCHIVED_LOG", oracleConnection))
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        if (reader.IsDBNull(0)) // Name can be null in case of destination failure
                        {
                            continue;
                        }

                        // SEQUENCE#, BLOCKS and BLOCK_SIZE are all read as Int64, so no narrowing
                        // happens before the multiplication below.
                        var logFile = new OracleArchiveLogFile
                        {
                            Path = reader.GetString(0),
                            SequenceNumber = reader.GetInt64(1),
                            Blocks = reader.GetInt64(2),
                            BlockSize = reader.GetInt64(3),
                        };
                        // Computed after the initializer because it needs both values. For
                        // example, 2048 blocks of 512 bytes gives 1,048,576 bytes.
                        logFile.FileSize = logFile.BlockSize * logFile.Blocks;

                        // Only named rows reach this point, so the path passed on is never a NULL
                        // column value.
                        logFile.PathVolume = metadataPathHelper.GetVolumeNameByFileName(logFile.Path, OracleArchiveLogFile, PathType);

                        logFiles.Add(logFile);
                    }
                }
            }
            catch (Exception e)
            {
                _logger.ErrorException(e, "Failed to get archived log files of Oracle database instance: {0}.", oracleConnection.InstanceName);
                throw;
            }

            return logFiles;
        }

        /// <summary>
        /// Maps only the first V$DATABASE row and returns null when there is none. When a row is
        /// found, the backup mode flag is filled in by a second query. An error from either query
        /// is logged with the host name and rethrown.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "It's ok here!")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope",
            Justification = "Connection will be disposed in another place.")]
        public OracleDatabase GetDatabase(OracleConnection oracleConnection)
        {
            OracleDatabase database = null;

            try
            {
                using (var command = new OracleCommand("SELECT DBID, NAME, CREATED, LOG_MODE, OPEN_MODE FROM V$DATABASE", oracleConnection))
                using (var reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        // CREATED is read as a DateTime. LOG_MODE and OPEN_MODE text go through
                        // their parse helpers, which fall back to NoArchiveLog and Unknown
                        // respectively.
                        database = new OracleDatabase
                            {
                                DatabaseId = reader.GetInt64(0),
                                DatabaseName = reader.GetString(1),
                                CreatedAt = reader.GetDateTime(2),
                                LogMode = ParseLogMode(reader.GetString(3)),
                                OpenMode = ParseDatabaseOpenMode(reader.GetString(4))
                            };
                    }
                }

                // This runs after the first reader's using block has closed, so the second query
                // does not share the connection with an open reader.
                if (database != null)
                {
                    // IsBackupModeEnabled logs and rethrows its own failures, so one error here is
                    // logged twice before it leaves GetDatabase.
                    database.IsInBackupMode = IsBackupModeEnabled(oracleConnection);
                }
            }
            catch (Exception e)
            {
                _logger.ErrorException(e, "Failed to get Oracle database info for agent: {0}.", oracleConnection.HostName);
                throw;
            }

            return database;
        }

        /// <summary>
        /// Lists the pluggable databases using a query chosen by version prefix. For each one, it
        /// runs a second, parameterized query for that PDB's data file IDs while the outer reader
        /// is still open on the same connection. Failures are logged with the database name and
        /// rethrown.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Security", "CA2100:Review SQL queries for security vulnerabilities",
            Justification = "Parameters added")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "It's ok here!")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope",
            Justification = "Connection will be disposed in another place.")]
        public PluggableDatabaseCollection GetPluggableDatabases(OracleConnection oracleConnection, string instanceVersion)
        {
            // For example, 12.1.0.1.0 selects the shorter query and 12.1.0.2.0 selects the full
            // one. A null instanceVersion throws here, before the try block, so nothing is logged
            // for it.
            bool is12CRelease1Early = instanceVersion.StartsWith("12.1.0.1", StringComparison.OrdinalIgnoreCase);
            string queryString = is12CRelease1Early ? PluggubleDatabasesQueryFor12cRelease1Early : PluggubleDatabasesQuery;

            var pluggableDatabases = new PluggableDatabaseCollection();

            try
            {
                using (var command = new OracleCommand(queryString, oracleConnection))
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        PluggableDatabase pluggableDatabase;

                        // The two branches differ only in their ordinals. The short query has no
                        // VSN, so the version number is set to 0 and OPEN_MODE is read from
                        // ordinal 6 instead of 7. IsSeed is true for names ending in $SEED in any
                        // case, such as PDB$SEED.
                        if (is12CRelease1Early)
                        {
                            pluggableDatabase = new PluggableDatabase
                            {
                                PluggableDatabaseContainerId = reader.GetInt64(0),
                                DatabaseName = reader.GetString(1),
                                DatabaseId = reader.GetInt64(2),
                                ContainerUniqueId = reader.GetInt64(3),
                                DatabaseGuid = reader.GetString(4),
                                Status = ParsePluggableDatabaseStatus(reader.GetString(5)),
                                PluggableDatabaseVersionNumber = 0,
                                OpenMode = ParseDatabaseOpenMode(reader.GetString(6)),
                                IsSeed = reader.GetString(1).EndsWith("$SEED", StringComparison.OrdinalIgnoreCase)
                            };
                        }
                        else
                        {
                            pluggableDatabase = new PluggableDatabase
                            {
                                PluggableDatabaseContainerId = reader.GetInt64(0),
                                DatabaseName = reader.GetString(1),
                                DatabaseId = reader.GetInt64(2),
                                ContainerUniqueId = reader.GetInt64(3),
                                DatabaseGuid = reader.GetString(4),
                                Status = ParsePluggableDatabaseStatus(reader.GetString(5)),
                                PluggableDatabaseVersionNumber = reader.GetInt64(6),
                                OpenMode = ParseDatabaseOpenMode(reader.GetString(7)),
                                IsSeed = reader.GetString(1).EndsWith("$SEED", StringComparison.OrdinalIgnoreCase)
                            };
                        }

                        if (pluggableDatabase != null)
                        {
                            using (var fileIdsCommand = new OracleCommand(PluggableDatabaseDataFileIdsQuery, oracleConnection))
                            {
                                // The parameter name matches the :databaseId placeholder, and its
                                // value is the PDB_ID read at ordinal 0, not the DBID.
                                fileIdsCommand.Parameters.Add(new OracleParameter("databaseId", pluggableDatabase.PluggableDatabaseContainerId));
                                var fileIdsReader = fileIdsCommand.ExecuteReader();

                                while (fileIdsReader.Read())
                                {
                                    // File IDs are appended in the order the query returns them,
                                    // and each one is read as Int32.
                                    pluggableDatabase.DatabaseFileIds.Add(fileIdsReader.GetInt32(0));
                                }
                            }

                            pluggableDatabases.Add(pluggableDatabase);
                        }
                    }
                }

                // Returned from inside the try block. With no PDB rows, the collection is empty.
                return pluggableDatabases;
            }
            catch (Exception e)
            {
                _logger.ErrorException(e, "Failed to get Oracle pluggable databases info for database: {0}.", oracleConnection.DatabaseName);
                throw;
            }
        }

        /// <summary>
        /// First asks the database for the session user through GetRealUser. It then reports
        /// whether v$pwfile_users has a SYSDBA TRUE row for that name. Errors from either step are
        /// logged there and rethrown.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope",
            Justification = "Connection will be disposed in another place.")]
        public bool IsSysPrivileges(OracleConnection oracleConnection, string userName)
        {
            var realUser = GetRealUser(oracleConnection);
            var result = CheckIsPwFileContainsUser(oracleConnection, realUser);

            return result;
        }

        /// <summary>
        /// Returns the highest SEQUENCE# among archived log rows that have a name, or -1 when there
        /// are none. Failures are logged with the instance name and rethrown.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "It's ok here!")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope",
            Justification = "Connection will be disposed in another place.")]
        public long GetLastLogFileSequenceNumber(OracleConnection oracleConnection)
        {
            long number = -1;

            try
            {
                // The sort sits in a subquery because ROWNUM is assigned before ORDER BY at the
                // same query level. Filtering ROWNUM = 1 outside it yields the top row after
                // sorting.
                using (var command = new OracleCommand("select sequence# from (select sequence# from v$archived_log where name IS NOT NULL order by sequence# desc) where rownum = 1", oracleConnection))
                using (var reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        number = reader.GetInt64(0);
                        return number;
                    }
                }
            }
            catch (Exception e)
            {
                _logger.ErrorException(e, "Failed to get last sequence number of archived log file for Oracle database instance: {0}.", oracleConnection.InstanceName);
                throw;
            }

            return number;
        }

        /// <summary>
        /// Converts an SCN to a wall-clock time using scn_to_timestamp. When no row comes back, it
        /// returns the default DateTime value (DateTime.MinValue). Failures, for example on an SCN
        /// the database cannot map, are logged and rethrown.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "It's ok here!")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope",
            Justification = "Connection will be disposed in another place.")]
        public DateTime GetTimeByScn(OracleConnection oracleConnection, long scn)
        {
            DateTime dateTime = new DateTime();

            try
            {
                using (var command = new OracleCommand("select scn_to_timestamp(:scn) as timestamp from dual", oracleConnection))
                {
                    // The SCN is bound as an invariant-culture string, so 1234567 is sent as
                    // "1234567" with no group separators.
                    command.Parameters.Add(new OracleParameter("scn", scn.ToString(CultureInfo.InvariantCulture)));

                    using (var reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            OracleTimeStamp timestamp = reader.GetOracleTimeStamp(0);
                            // Only the date parts, hours, minutes and whole seconds are copied, so
                            // fractional seconds are dropped. The result has
                            // DateTimeKind.Unspecified.
                            dateTime = new DateTime(timestamp.Year, timestamp.Month, timestamp.Day, timestamp.Hour, timestamp.Minute, timestamp.Second);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logger.ErrorException(e, "Failed to get time by scn for Oracle database instance: {0}.", oracleConnection.InstanceName);
                throw;
            }

            return dateTime;
        }

        /// <summary>
        /// Mirror of GetLastLogFileSequenceNumber with an ascending sort. It returns the lowest
        /// named archived log sequence, or -1 when there are none.
        /// </summary>
        public long GetFirstLogFileSequenceNumber(OracleConnection oracleConnection)
        {
            long number = -1;

            try
            {
                using (var command = new OracleCommand("select sequence# from (select name, sequence# from v$archived_log where name IS NOT NULL order by sequence# asc) where rownum = 1", oracleConnection))
                using (var reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        number = reader.GetInt64(0);
                        return number;
                    }
                }
            }
            catch (Exception e)
            {
                _logger.ErrorException(e, "Failed to get first sequence number of archived log file for Oracle database instance: {0}.", oracleConnection.InstanceName);
                throw;
            }

            return number;
        }

        /// <summary>
        /// Returns V$DATABASE.CURRENT_SCN, or -1 only when the query yields no row. Failures are
        /// logged and rethrown.
        /// </summary>
        public long GetCurrentScn(OracleConnection oracleConnection)
        {
            long number = -1;

            try
            {
                using (var command = new OracleCommand("select current_scn from v$database", oracleConnection))
                using (var reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        number = reader.GetInt64(0);
                    }
                }
            }
            catch (Exception e)
            {
                _logger.ErrorException(e, "Failed to get current scn for Oracle database instance: {0}.", oracleConnection.InstanceName);
                throw;
            }

            return number;
        }

        /// <summary>
        /// Returns NEXT_CHANGE# of the named archived log with the highest sequence, using the same
        /// subquery-then-ROWNUM pattern. It returns -1 when no named archived log exists.
        /// </summary>
        public long GetScnOfNextArchivedLog(OracleConnection oracleConnection)
        {
            long number = -1;

            try
            {
                using (
                    var command =
                        new OracleCommand(
                            "select next_change# from (select sequence#, next_change# from v$archived_log where name IS NOT NULL order by sequence# desc) where rownum = 1",
                            oracleConnection))
                using (var reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        number = reader.GetInt64(0);
                    }
                }
            }
            catch (Exception e)
            {
                _logger.ErrorException(e, "Failed to get scn of next archived log for Oracle database instance: {0}.", oracleConnection.InstanceName);
                throw;
            }

            return number;
        }

        /// <summary>
        /// Returns true as soon as one V$BACKUP row has status ACTIVE, in any case, and false when
        /// none do or the view is empty. Failures are logged with the instance and host names and
        /// rethrown.
        /// </summary>
        public bool IsBackupModeEnabled(OracleConnection oracleConnection)
        {
            try
            {
                using (var command = new OracleCommand("SELECT * FROM V$BACKUP", oracleConnection))
                using (var reader = command.ExecuteReader())
                {
                    while (reader.Read())
                    {
                        // Because the query uses SELECT *, this relies on the status being the
                        // second column of V$BACKUP.
                        var status = reader.GetString(1);
                        if (string.Equals(status, "ACTIVE", StringComparison.OrdinalIgnoreCase))
                        {
                            return true;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logger.ErrorException(e, "Failed to get Oracle database backup mode status for instance '{0}' on agent '{1}'.", oracleConnection.InstanceName, oracleConnection.HostName);
                throw;
            }

            return false;
        }

        /// <summary>
        /// Reports whether V$DATABASE.CDB equals YES, in any case. Every failure, including a null
        /// version, is logged as a warning and the method returns false, so callers cannot tell an
        /// error from a non-CDB.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "I need to catch all exception types here.")]
        public bool IsContainerDatabase(OracleConnection oracleConnection, string version)
        {
            // Stays false unless the query runs and returns YES.
            bool isCdb = false;
            try
            {
                // For versions before 12, no query is made and the method reports false.
                bool isOracle12C = int.TryParse(version.Split('.')[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int major)
                    && major >= int.Parse(MultitenantArchitectureMinSupportedVersion, CultureInfo.InvariantCulture);
                // For example, 19.3.0.0.0 splits to 19, which is at least 12, so the query runs. A
                // major part that is not a number, such as x.1, fails TryParse and skips the
                // query.
                if (isOracle12C)
                {
                    using (var command = new OracleCommand("SELECT CDB FROM V$DATABASE", oracleConnection))
                    using (var reader = command.ExecuteReader())
                    {
                        if (reader.Read())
                        {
                            isCdb = reader.GetString(0).Equals("YES", StringComparison.OrdinalIgnoreCase);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logger.WarnException(e, "Failed to determine is database '{0}' - container database.", oracleConnection.DatabaseName);
            }

            return isCdb;
        }

        /// <summary>
        /// Runs the base size query and rounds the megabyte figure to a whole number. Any failure
        /// is logged and 0 is returned rather than rethrown, so 0 can mean either an empty estimate
        /// or an error.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "I need to catch all exceptions here")]
        public ulong GetEstimatedOracleBaseBackupMaxSize(OracleConnection oracleConnection)
        {
            UInt64 ret = 0;

            try
            {
                using (var command = new OracleCommand(EstimateRmanBaseBackupMaxSizeQuery, oracleConnection))
                using (var reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        // GetFloat reads the value as single precision. Rounding is away from
                        // zero, so 8191.5 becomes 8192. A result below -0.5 would make
                        // Convert.ToUInt64 throw OverflowException, which the catch logs before
                        // the method returns 0.
                        ret = Convert.ToUInt64(Math.Round(reader.GetFloat(0), MidpointRounding.AwayFromZero));
                    }
                }
            }
            catch (Exception e)
            {
                _logger.ErrorException(e, "Failed to estimate base backup max size for instance: {0}.", oracleConnection.InstanceName);
            }

            return ret;
        }

        /// <summary>
        /// Same pattern as the base estimate, applied to the archived log query. Failures are
        /// logged and the method returns 0.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "I need to catch all exceptions here")]
        public ulong GetEstimatedArchiveLogsBackupMaxSize(OracleConnection oracleConnection)
        {
            ulong ret = 0;

            try
            {
                using (var command = new OracleCommand(EstimateArchiveLogsBackupMaxSizeQuery, oracleConnection))
                using (var reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        // Rounded away from zero in the same way, so 1023.5 MB becomes 1024.
                        ret = Convert.ToUInt64(Math.Round(reader.GetFloat(0), MidpointRounding.AwayFromZero));
                    }
                }
            }
            catch (Exception e)
            {
                _logger.ErrorException(e, "Failed to estimate base backup max size for instance: {0}.", oracleConnection.InstanceName);
            }

            return ret;
        }

        /// <summary>
        /// Same pattern as the base estimate, but failures are logged only as warnings.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "I need to catch all exceptions here")]
        public ulong GetEstimatedOracleIncrementalBackupMaxSize(OracleConnection oracleConnection)
        {
            ulong ret = 0;

            try
            {
                using (var command = new OracleCommand(EstimateRmanIncrementalBackupMaxSizeQuery, oracleConnection))
                using (var reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        // A NULL sum, for example when no rows pass the filter, leaves the result
                        // at 0 without logging anything.
                        if (!reader.IsDBNull(0))
                        {
                            ret = Convert.ToUInt64(Math.Round(reader.GetFloat(0), MidpointRounding.AwayFromZero));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                _logger.WarnException(e, "Failed to estimate incremental backup max size for Oracle instance: {0}.", oracleConnection.InstanceName);
            }

            return ret;
        }

        /// <summary>
        /// Returns the session user from select user from dual, or an empty string when no row is
        /// read. Failures are logged and rethrown to IsSysPrivileges.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "It's ok here!")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope",
            Justification = "Connection will be disposed in another place.")]
        private static string GetRealUser(OracleConnection oracleConnection)
        {
            string user = string.Empty;
            try
            {
                using (var command = new OracleCommand("select user from dual", oracleConnection))
                using (var reader = command.ExecuteReader())
                {
                    if (reader.Read())
                    {
                        user = reader.GetString(0);
                    }
                }
            }
            catch (Exception e)
            {
                _logger.ErrorException(e, "Failed to get real user of Oracle database instance: {0}.", oracleConnection.InstanceName);
                throw;
            }

            return user;
        }

        /// <summary>
        /// Returns true when at least one v$pwfile_users row matches the user name through LIKE and
        /// has SYSDBA 'TRUE'. Failures are logged with the user and instance name and rethrown.
        /// </summary>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "It's ok here!")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope",
            Justification = "Connection will be disposed in another place.")]
        private static bool CheckIsPwFileContainsUser(OracleConnection oracleConnection, string user)
        {
            try
            {
                using (var command = new OracleCommand("select username from v$pwfile_users where USERNAME like :userName and SYSDBA like 'TRUE'", oracleConnection))
                {
                    // Bound by name to :userName rather than concatenated into the SQL text.
                    command.Parameters.Add(new OracleParameter("userName", user));

                    using (var reader = command.ExecuteReader())
                    {
                        // Read returns true on the first matching row, so a single match is
                        // enough.
                        return reader.Read();
                    }
                }
            }
            catch (Exception e)
            {
                _logger.ErrorException(e, "Failed to check is user '{0}' have system privileges for Oracle database instance: {1}.",
                    user, oracleConnection.InstanceName);
                throw;
            }
        }

        /// <summary>
        /// Matching is case-insensitive through ToUpperInvariant. A null, empty or unlisted value
        /// gives NoArchiveLog, the same result as an explicit NOARCHIVELOG.
        /// </summary>
        private static LogMode ParseLogMode(string logMode)
        {
            var result = LogMode.NoArchiveLog;

            if (!string.IsNullOrEmpty(logMode))
            {
                switch (logMode.ToUpperInvariant())
                {
                    case "NOARCHIVELOG":
                        result = LogMode.NoArchiveLog;
                        break;
                    case "ARCHIVELOG":
                        result = LogMode.ArchiveLog;
                        break;
                    case "MANUAL":
                        result = LogMode.Manual;
                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// A null, empty or unlisted value gives Unknown. OPEN MIGRATE must match with its single
        /// space.
        /// </summary>
        private static InstanceStatus ParseInstanceStatus(string instanceStatus)
        {
            var result = InstanceStatus.Unknown;

            if (!string.IsNullOrEmpty(instanceStatus))
            {
                switch (instanceStatus.ToUpperInvariant())
                {
                    case "STARTED":
                        result = InstanceStatus.Started;
                        break;
                    case "MOUNTED":
                        result = InstanceStatus.Mounted;
                        break;
                    case "OPEN":
                        result = InstanceStatus.Open;
                        break;
                    case "OPEN MIGRATE":
                        result = InstanceStatus.OpenMigrate;
                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// RECOVER maps to NeedsRecover and SYSOFF maps to SystemOffline. Any other text, such as
        /// OFFLINE, stays Unknown.
        /// </summary>
        private static OracleDataFileStatus ParseDataFileStatus(string status)
        {
            var result = OracleDataFileStatus.Unknown;

            if (!string.IsNullOrEmpty(status))
            {
                switch (status.ToUpper(CultureInfo.InvariantCulture))
                {
                    case "ONLINE":
                        result = OracleDataFileStatus.Online;
                        break;
                    case "SYSTEM":
                        result = OracleDataFileStatus.System;
                        break;
                    case "RECOVER":
                        result = OracleDataFileStatus.NeedsRecover;
                        break;
                    case "SYSOFF":
                        result = OracleDataFileStatus.SystemOffline;
                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// InUse is the default, so null, empty and unlisted values cannot be told apart from a
        /// real in-use file. Only INVALID, STALE and DELETED change the result.
        /// </summary>
        private static OracleLogFileStatus ParseLogFileStatus(string status)
        {
            var result = OracleLogFileStatus.InUse;
            if (!string.IsNullOrEmpty(status))
            {
                switch (status.ToUpper(CultureInfo.InvariantCulture)) 
                {
                    case "INVALID":
                        result = OracleLogFileStatus.Invalid;
                        break;
                    case "STALE":
                        result = OracleLogFileStatus.Stale;
                        break;
                    case "DELETED":
                        result = OracleLogFileStatus.Deleted;
                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// Six statuses are recognized in any case. NEEDS UPGRADE needs its space, and every other
        /// value gives Unknown.
        /// </summary>
        private static PluggableDatabaseStatus ParsePluggableDatabaseStatus(string status)
        {
            var result = PluggableDatabaseStatus.Unknown;
            if (!string.IsNullOrEmpty(status))
            {
                switch (status.ToUpper(CultureInfo.InvariantCulture)) 
                {
                    case "NEW":
                        result = PluggableDatabaseStatus.New;
                        break;
                    case "NORMAL":
                        result = PluggableDatabaseStatus.Normal;
                        break;
                    case "UNPLUGGED":
                        result = PluggableDatabaseStatus.Unplugged;
                        break;
                    case "NEEDS UPGRADE":
                        result = PluggableDatabaseStatus.NeedsUpgrade;
                        break;
                    case "CONVERTING":
                        result = PluggableDatabaseStatus.Converting;
                        break;
                    case "UNUSABLE":
                        result = PluggableDatabaseStatus.Unusable;
                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// Shared by GetDatabase and both PDB branches. Four modes are recognized, and any other
        /// text, such as READ ONLY WITH APPLY, gives Unknown.
        /// </summary>
        private static DatabaseOpenMode ParseDatabaseOpenMode(string mode)
        {
            var result = DatabaseOpenMode.Unknown;
            if (!string.IsNullOrEmpty(mode))
            {
                switch (mode.ToUpper(CultureInfo.InvariantCulture))
                {
                    case "MOUNTED":
                        result = DatabaseOpenMode.Mounted;
                        break;
                    case "READ WRITE":
                        result = DatabaseOpenMode.ReadWrite;
                        break;
                    case "READ ONLY":
                        result = DatabaseOpenMode.ReadOnly;
                        break;
                    case "MIGRATE":
                        result = DatabaseOpenMode.Migrate;
                        break;
                }
            }

            return result;
        }
    }
}
