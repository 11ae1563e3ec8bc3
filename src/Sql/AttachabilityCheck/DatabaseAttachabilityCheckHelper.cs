/*
 * Checks that a set of SQL Server database files can be attached to an instance by attaching them
 * under a throwaway name and then removing that database again. CheckDatabase first grants full
 * control on the files and on every directory from the mount root down. It then loops over
 * DoAttach with a fresh temporary name on each attempt, and runs DetachDatabase for that name
 * after every attempt. DoAttach turns any attach failure into a
 * DatabaseAttachabilityCheckFailedException, with a message chosen from the SQL error number, and
 * that exception type is what drives the retry loop. Teardown drops system databases, clears
 * replication flags before detaching others, and retries detaching with a growing delay.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using Microsoft.Data.SqlClient;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using Microsoft.SqlServer.Management.Common;
using Microsoft.SqlServer.Management.Smo;
using Replay.Common.Contracts.Sql;
using Replay.Common.Implementation.Utilities;
using Replay.Logging;
using Replay.Localization.Base.Contracts;

namespace Replay.Common.Implementation.Sql.AttachabilityCheck
{
    /// <summary>
    /// A helper class to perform databse attachability check on.
    /// </summary>
    public class DatabaseAttachabilityCheckHelper : IDatabaseAttachabilityCheckHelper
    {
        /// <summary>
        /// SQL Server error numbers compared against SqlException.Number in DoAttach to pick a more
        /// specific failure message; any other number keeps the generic message.
        /// </summary>
        private const int SqlServerDbSizeLimitedError = 1827;
        private const int SqlServerDbAlreadyExist = 1801;
        private const int SqlServerUnableOpenFile = 5120;
        private const int SqlServerDirectoryLookupError = 5133;
        private const int SqlServerFilestreamPathNotSupported = 5135;
        private const int SqlServerFilestreamFeatureDisabled = 5591;
        private const int SqlServerCannotFindCertificate = 33111;
        /// <summary>
        /// Implementation of a work being started per a sql attachability job.
        /// </summary>
        /// <param name="databaseName">Name of the database to check.</param>
        /// <param name="instanceName">Name of the sql server instance</param>
        /// <param name="sqlInteractionHelper">Implementation of <see cref="ISqlInteractionHelper" /> to work with data source</param>
        /// <param name="filePaths">List of database file which have to be checked for attachability</param>
        /// <param name="cancellationToken">The cancellation token to stop the attach attempt.</param>
        /// <param name="maxRetries">The number of max retries</param>
        /// <exception cref="DatabaseAttachabilityCheckFailedException">Something went wrong during attach or detach</exception>
        public void CheckDatabase(string databaseName, string instanceName, ISqlInteractionHelper sqlInteractionHelper, IEnumerable<string> filePaths, CancellationToken cancellationToken, uint maxRetries, uint maxDetachRetries, uint maxLengthFileStreamPath, IEnumerable<string> mountedDatabaseRootPaths)
        {
            // Checked before any permission change, so a job cancelled up front touches nothing on
            // disk.
            cancellationToken.ThrowIfCancellationRequested();
            // Holds each file plus every directory between its mount root and the file;
            // AddPermissions later adds the parent of each entry as well.
            IEnumerable<string> pathsToAddPermissions = GetPathsToAddPermissions(filePaths, mountedDatabaseRootPaths);
            var instanceIdentity = sqlInteractionHelper.InstanceAccount;
            // The instance service account is granted access only when it is known and is not
            // LocalSystem, compared case-insensitively with the enum name.
            if (!string.IsNullOrEmpty(instanceIdentity) && !string.Equals(instanceIdentity, ServiceAccount.LocalSystem.ToString(), StringComparison.OrdinalIgnoreCase))
                AddPermissions(pathsToAddPermissions, instanceIdentity);
            // The account running this code is granted access too, skipped only when its name
            // equals the instance account exactly (ordinal, case-sensitive comparison).
            WindowsIdentity currentIdentity = WindowsIdentity.GetCurrent();
            if (currentIdentity != null && currentIdentity.Name != instanceIdentity)
                AddPermissions(pathsToAddPermissions, currentIdentity.Name);
            // With maxRetries = 2 the attach runs at most three times: failures at counts 0 and 1
            // are retried, and the failure at count 2 is rethrown.
            int retriesAlreadyPerformed = 0;
            bool attached = false;
            while (!attached)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // A new name per attempt, so each attempt attaches, and afterwards removes, its
                // own copy.
                var generatedDatabaseName = GenerateTempDatabaseName(databaseName);
                try
                {
                    DoAttach(databaseName, generatedDatabaseName, instanceName, sqlInteractionHelper, filePaths, maxLengthFileStreamPath);
                    attached = true;
                }
                catch (DatabaseAttachabilityCheckFailedException)
                {
                    // DoAttach wraps every attach error in this exception type, so any attach
                    // failure counts as retryable until the limit is reached.
                    if (retriesAlreadyPerformed >= maxRetries)
                        throw;
                    // Waits one second but returns at once if the token is cancelled; the
                    // cancellation then surfaces from the check at the top of the next pass, after
                    // the finally block has detached.
                    cancellationToken.WaitHandle.WaitOne(TimeSpan.FromSeconds(1));
                    _logger.Debug("Previous attempt to attach database '{0}' was failed. We will try again", databaseName);
                }
                finally
                {
                    // Runs on success as well as on failure, so a passing check leaves no database
                    // behind; an exception thrown here replaces the one being rethrown and ends
                    // the loop.
                    DetachDatabase(sqlInteractionHelper, generatedDatabaseName, maxDetachRetries);
                }
                retriesAlreadyPerformed++;
            }
        }

        /// <summary>
        /// Each file uses the first entry of databaseMountRootPaths it starts with
        /// (culture-sensitive, case-sensitive comparison), so when roots nest, the order of that
        /// list decides; First throws InvalidOperationException if no root matches. The mount root
        /// itself is not put in the result.
        /// </summary>
        private static IEnumerable<string> GetPathsToAddPermissions(IEnumerable<string> databaseFilePaths, IEnumerable<string> databaseMountRootPaths)
        {
            List<string> result = new List<string>();
            foreach (var path in databaseFilePaths)
            {
                // this mount root path is used to get a directory on same volume (disk) as database file.
                // its needed because volume may be mounted in inner directory, for example 'C:\volumes\DB\Data'.
                // so we need to get 'C:\volumes\DB'
                var mountRootPath = databaseMountRootPaths.First(x => path.StartsWith(x, StringComparison.CurrentCulture));
                // We need to return all directories between mount root path and file path.
                // So we get relative path from root path to file, split it to parts (to directories) and combine it with mount root path to get all the directories
                var relativeFilePath = path.Substring(mountRootPath.Length); //D:\yadfes\Data\MSSQL14.MSSQLSERVER\MSSQL\DATA\master.mdf => \Data\MSSQL14.MSSQLSERVER\MSSQL\DATA\master.mdf
                var pathParts = relativeFilePath.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries); //\Data\MSSQL14.MSSQLSERVER\MSSQL\DATA\master.mdf => Data, MSSQL14.MSSQLSERVER, MSSQL, DATA, master.mdf
                var combinedPath = string.Empty;
                foreach (var pathPart in pathParts)
                {
                    // Path.Combine with an empty first argument returns the second, so the chain
                    // starts without a leading separator.
                    combinedPath = Path.Combine(combinedPath, pathPart); //`, Data, Data\MSSQL14.MSSQLSERVER ...
                    result.Add(Path.Combine(mountRootPath, combinedPath)); // D:\yadfes + Data, D:\yadfes + Data\MSSQL14.MSSQLSERVER
                }
            }
            // Files in one folder share ancestors, e.g. two files under ...\DATA both yield
            // D:\yadfes\Data, so duplicates are removed while first-seen order is kept.
            var dbFilesAndDirectoriesPath = result.Distinct();
            return dbFilesAndDirectoriesPath;
        }

        /// <summary>
        /// Attaches the files under the generated name and, on any exception, builds a localized
        /// message from the original name and the instance. The SQL error number is only reached
        /// when the exception is an SMO FailedOperationException wrapping an
        /// ExecutionFailureException that wraps a SqlException; any break in that chain leaves the
        /// generic message.
        /// </summary>
        private static void DoAttach(string originalDatabaseName, string generatedDatabaseName, string instanceName, ISqlInteractionHelper sqlInteractionHelper, IEnumerable<string> filePaths, uint maxLegthFilestreamPath)
        {
            try
            {
                var stringCollection = new StringCollection();
                // Attach takes a StringCollection, so the paths are copied into one in their given
                // order.
                stringCollection.AddRange(filePaths.ToArray());
                sqlInteractionHelper.Attach(generatedDatabaseName, stringCollection);
            }
            catch (Exception e)
            {
                var sqlOperationException = e as FailedOperationException;
                var transactExecutionException = sqlOperationException?.InnerException as ExecutionFailureException;
                var sqlException = transactExecutionException?.InnerException as SqlException;
                var message = SafeFormatter.Format(SqlLocalization.Culture, SqlLocalization.SqlAttachabilityCheckFailed, originalDatabaseName, instanceName);
                if (sqlException != null)
                {
                    switch (sqlException.Number)
                    {
                        case SqlServerDbSizeLimitedError:
                            // The licensed size limit case replaces the generic message entirely.
                            message = SafeFormatter.Format(SqlLocalization.Culture, SqlLocalization.SqlAttachabilityCheckFailedBecauseDatabaseSizeWouldExceedLicensedLimit, originalDatabaseName, instanceName);
                            break;
                        case SqlServerUnableOpenFile:
                        case SqlServerDirectoryLookupError:
                            // For file-open and directory-lookup errors, the server's own error
                            // text is appended to the generic message instead of replacing it.
                            message += " " + sqlException.Message;
                            break;
                        case SqlServerFilestreamFeatureDisabled:
                            message = SafeFormatter.Format(SqlLocalization.Culture,
                                SqlLocalization.SqlAttachabilityCheckFailedBecauseFilestreamFeatureDisabled,
                                originalDatabaseName, instanceName);
                            break;
                        case SqlServerFilestreamPathNotSupported:
                            // The first path that is an existing directory is treated as the
                            // FILESTREAM path reported in the message.
                            var firstExistingPath = filePaths.First(path => Directory.Exists(path));
                            // E.g. with maxLegthFilestreamPath = 100, a 120-character directory
                            // gives the too-long message with both values; a 90-character one
                            // gives the not-supported message.
                            if (firstExistingPath.Length > maxLegthFilestreamPath)
                            {
                                message = SafeFormatter.Format(SqlLocalization.Culture,
                                    SqlLocalization.SqlAttachabilityCheckFailedBecauseFilestreamPathTooLong,
                                    originalDatabaseName, instanceName, firstExistingPath, maxLegthFilestreamPath);
                            }
                            else
                            {
                                message = SafeFormatter.Format(SqlLocalization.Culture,
                                    SqlLocalization.SqlAttachabilityCheckFailedBecauseFilestreamPathNotSupported,
                                    originalDatabaseName, instanceName, firstExistingPath);
                            }
                            break;
                        case SqlServerDbAlreadyExist:
                            // An already-existing database gets the edition-specific message only
                            // when the engine is not Enterprise or Developer; on those editions
                            // the generic message stays.
                            if (sqlInteractionHelper.EngineEdition != Edition.EnterpriseOrDeveloper)
                            {
                                message = SafeFormatter.Format(SqlLocalization.Culture,
                                    SqlLocalization.SqlAttachabilityCheckFailedBecauseEngineEdition,
                                    originalDatabaseName, instanceName);
                            }
                            break;
                        case SqlServerCannotFindCertificate:
                            message = SafeFormatter.Format(SqlLocalization.Culture,
                                SqlLocalization.SqlAttachabilityCheckFailedBecauseCannotFindCertificate,
                                originalDatabaseName, instanceName);
                            break;
                    }
                }
                // The original exception is kept as the inner exception; this wrapped type is what
                // CheckDatabase catches in order to retry.
                var attachabilityFailedException = new DatabaseAttachabilityCheckFailedException(message, e);
                _logger.ErrorException(attachabilityFailedException, "Failed SQL Attachability check");
                throw attachabilityFailedException;
            }
        }

        /// <summary>
        /// System databases are dropped instead of detached, with no retry. Databases used for
        /// replication have their flags removed first, and a failure there propagates before any
        /// detach is tried.
        /// </summary>
        private static void DetachDatabase(ISqlInteractionHelper sqlInteractionHelper, string databaseName, uint maxDetachRetries)
        {
            if (sqlInteractionHelper.IsSystemDatabase(databaseName))
            {
                DropDatabase(sqlInteractionHelper, databaseName);
                return;
            }
            if (sqlInteractionHelper.IsDatabaseUsedForReplication(databaseName))
            {
                RemoveReplication(sqlInteractionHelper, databaseName);
            }
            var attempts = 0;
            bool detached = false;
            // The delay starts at 1000 ms and grows by 1.5, rounded up, after each failure: 1000,
            // 1500, 2250, 3375 ms.
            int msBetweenTries = 1000;
            do
            {
                try
                {
                    DoDetach(sqlInteractionHelper, databaseName);
                    detached = true;
                }
                catch (Exception) // to support test
                {
                    // The sleep comes before the limit check, so the last failure also waits
                    // before rethrowing; with maxDetachRetries = 2 there are three tries and waits
                    // of 1000, 1500 and 2250 ms. Thread.Sleep does not observe cancellation.
                    Thread.Sleep(msBetweenTries);
                    // attempts is compared before it is incremented, so maxDetachRetries = 0 still
                    // allows exactly one try.
                    if (attempts++ >= maxDetachRetries)
                    {
                        // no try, so we can rethrow
                        _logger.Error("Can not detach database {0}", databaseName);
                        throw;
                    }
                    msBetweenTries = (int)(Math.Ceiling(msBetweenTries * 1.5));
                    _logger.Warn("Error during detaching DB {0} retrying for {1} time ...", databaseName, attempts);
                }
            }
            while (!detached);
        }

        private static string GenerateTempDatabaseName(string databaseName)
        {
            // The fixed "AA-", the separating dash and the 36-character GUID add 40 characters, so
            // any original name longer than 88 characters is trimmed.
            string generatedDatabaseName = string.Format(CultureInfo.InvariantCulture, "AA-{0}-{1}", databaseName, Guid.NewGuid());
            // 128 characters is SQL Server's limit for identifiers.
            const int databaseNameMaxLength = 128;
            if (generatedDatabaseName.Length > databaseNameMaxLength)
            {
                // Trimming cuts from the end, so the GUID is shortened first and is dropped
                // completely once the original name reaches 125 characters.
                generatedDatabaseName = generatedDatabaseName.Substring(0, databaseNameMaxLength);
                _logger.Warn("Temp database name has been trimmed to fit in '{0}' characters. New name is '{1}'", databaseNameMaxLength, generatedDatabaseName);
            }
            return generatedDatabaseName;
        }

        private static void DoDetach(ISqlInteractionHelper sqlInteractionHelper, string databaseName)
        {
            try
            {
                // The database is taken offline before detaching; a failure in either step is
                // wrapped with a localized message naming the database and logged here.
                TakeDatabaseOffline(sqlInteractionHelper, databaseName);
                sqlInteractionHelper.Detach(databaseName);
            }
            catch (Exception e)
            {
                var message = SafeFormatter.Format(SqlLocalization.Culture, SqlLocalization.FailedToDetachSQLServerDatabaseAttachedDuringAttachabilityCheckJob, databaseName);
                var exception = new DatabaseAttachabilityCheckFailedException(message, e);
                _logger.ErrorException(exception, SqlLocalization.FailedToDetachSQLServerDatabaseAttachedDuringAttachabilityCheckJob, databaseName);
                throw exception;
            }
        }

        // during attachability check we attach databases from StorSwift to our instances.
        // That means that they are used for replication
        // since we can detach (drop) them from our instance, it doesn't remove the replication flag 
        // on StorSwift database copies stored on storage.
        // we have to remove the replication flags ourselves
        private static void RemoveReplication(ISqlInteractionHelper sqlInteractionHelper, string databaseName)
        {
            try
            {
                // A failure is logged at debug level and rethrown unchanged; DetachDatabase does
                // not catch it, so the detach loop is skipped.
                sqlInteractionHelper.RemoveReplication(databaseName);
                _logger.Trace("Replication flags have been removed from database '{0}'", databaseName);
            }
            catch (Exception e)
            {
                _logger.DebugException(e, "Failed to remove replication flags from database '{0}'", databaseName);
                throw;
            }
        }

        private static void TakeDatabaseOffline(ISqlInteractionHelper sqlInteractionHelper, string databaseName)
        {
            try
            {
                // Shared by DoDetach and DropDatabase; errors are logged at debug level and
                // rethrown for the caller to wrap.
                sqlInteractionHelper.TakeDatabaseOffline(databaseName);
                _logger.Trace("Database '{0}' have successfully been taken offline", databaseName);
            }
            catch (Exception e)
            {
                _logger.DebugException(e, "Failed to take database '{0}' offline", databaseName);
                throw;
            }
        }

        // we don't want to perform detach on-line databases which are being used by sql server process itself
        // instead of detaching, we just drop it. It should not cause any unexpected behavior, since these databases are restored to instance anyway
        private static void DropDatabase(ISqlInteractionHelper sqlInteractionHelper, string databaseName)
        {
            try
            {
                // Offline, then drop, with no retry; any failure is wrapped like DoDetach's but
                // with the drop message.
                TakeDatabaseOffline(sqlInteractionHelper, databaseName);
                DoDrop(sqlInteractionHelper, databaseName);
            }
            catch (Exception e)
            {
                var message = SafeFormatter.Format(SqlLocalization.Culture, SqlLocalization.FailedToDropSQLServerDatabaseAttachedDuringAttachabilityCheckJob, databaseName);
                var exception = new DatabaseAttachabilityCheckFailedException(message, e);
                _logger.ErrorException(exception, message);
                throw exception;
            }
        }

        private static void DoDrop(ISqlInteractionHelper sqlInteractionHelper, string databaseName)
        {
            try
            {
                // Errors are rethrown unchanged for DropDatabase to wrap.
                sqlInteractionHelper.DropDatabase(databaseName);
                _logger.Debug("Database '{0}' have successfully been dropped", databaseName);
            }
            catch (Exception e)
            {
                _logger.DebugException(e, "Failed to drop database '{0}'", databaseName);
                throw;
            }
        }

        /// <summary>
        /// Adds the permissions to the database file and files in the parent directory.
        /// </summary>
        /// <param name="databaseFilePaths">The database file paths.</param>
        /// <param name="identity">The identity to add permission for.</param>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "need all")]
        private static void AddPermissions(IEnumerable<string> databaseFilePaths, string identity)
        {
            // Union adds each path's parent directory and drops duplicates. Because the list
            // already runs from the first folder under the mount root down to the file, the only
            // new entry is the mount root itself, e.g. D:\yadfes\Data adds D:\yadfes.
            var directories = databaseFilePaths.Union(databaseFilePaths.Select(x => Path.GetDirectoryName(x)).Distinct());
            foreach (var path in directories)
            {
                try
                {
                    // Each path gets its own Allow FullControl entry with no inheritance or
                    // propagation, so nothing flows down from a parent and every level must be
                    // listed.
                    PermissionsHelper.AddPermissions(path, identity, FileSystemRights.FullControl, AccessControlType.Allow, PropagationFlags.None, InheritanceFlags.None);
                }
                catch (Exception e)
                {
                    // A failure on one path is logged as a warning and the loop moves on; the
                    // attach is still tried and reports its own error if access is missing.
                    var message = SafeFormatter.Format(SqlLocalization.Culture, "Can't add permission for {0} to the {1}. This is not critical, try to attach database anyway.", identity, path);
                    _logger.WarnException(e, message);
                }
            }
        }

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
    }
}
