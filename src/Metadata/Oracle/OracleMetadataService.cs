/*
 * Collects metadata about the Oracle homes and instances on the local machine. GetOracleMetadata
 * takes the homes from the interactor and, for each one, points the process-wide ORACLE_HOME and
 * TNS_ADMIN variables at that home. It then parses the home's tnsnames.ora into OraHomeTnsNames
 * and builds a full OracleHome by opening one interaction helper per instance, and finally derives
 * a combined health status. GetTnsNames only reads that cache, so it returns an empty collection
 * for a home until a full gathering pass has handled it. The summary and credential-check paths
 * use the interactor and the helper factory directly and do not touch the environment or the
 * cache.
 */
using Replay.Common.Contracts.CollectionDataContracts;
using Replay.Common.Contracts.Metadata;
using Replay.Common.Contracts.Metadata.Oracle;
using Replay.Common.Contracts.Metadata.Oracle.Enums;
using Replay.Common.Contracts.Oracle;
using Replay.Common.Contracts.Oracle.OracleExceptions;
using Replay.Common.Implementation.Oracle;
using Replay.Localization.Base.Contracts;
using Replay.Logging;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using static System.Environment;

namespace Replay.Common.Implementation.Metadata.Oracle
{
    /// <summary>
    ///     Contains information of oracle installation.
    /// </summary>
    public class OracleMetadataService : IOracleMetadataService
    {
        private readonly IOracleInteractor _oracleInteractor;
        private readonly IOracleInteractionHelperFactory _oracleInteractionHelperFactory;
        /// <summary>
        /// Names of instances whose first metadata failure has already been logged at debug level;
        /// later failures for the same name go to trace instead. It lives as long as this service,
        /// and lookups are exact, case-sensitive string matches.
        /// </summary>
        private readonly ICollection<string> _instancesWhoseErrorLogged = new Collection<string>();
        /// <summary>
        /// Relative "network/admin" path under a home, built with the platform separator; it is
        /// used both for TNS_ADMIN and for locating tnsnames.ora.
        /// </summary>
        private readonly string _networkAdmin = Path.Combine("network", "admin");

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        ///     Name of the oracle metadata service configuration file.
        /// </summary>
        public const string ServiceConfigurationName = "OracleMetadataService";

        /// <summary>
        ///     Constant keeps oracle home environment variable name.
        /// </summary>
        private const string OraHomeVarName = "ORACLE_HOME";

        /// <summary>
        ///     Constant keeps TNS admin environment variable name.
        /// </summary>
        private const string TnsAdminVarName = "TNS_ADMIN";

        /// <summary>
        ///     Contains The TNS file name.
        /// </summary>
        private const string TnsFileName = "tnsnames.ora";

        /// <summary>
        ///     Gets the oracle home tns names.
        /// </summary>
        /// <value>
        ///     The oracle home tns names.
        /// </value>
        public Dictionary<string, StringCollection> OraHomeTnsNames { get; private set; }

        /// <summary>
        ///     Initializes a new instance of the <see cref="OracleMetadataService" /> class.
        /// </summary>
        /// <param name="oracleInteractionHelperFactory">The oracle interaction helper factory.</param>
        /// <param name="oracleInteractor">The Oracle interactor.</param>
        public OracleMetadataService(IOracleInteractionHelperFactory oracleInteractionHelperFactory,
            IOracleInteractor oracleInteractor)
        {
            _oracleInteractionHelperFactory = oracleInteractionHelperFactory;
            _oracleInteractor = oracleInteractor;
            // Created empty here so GetTnsNames and FillTnsNames can use the dictionary before any
            // gathering pass has run.
            OraHomeTnsNames = new Dictionary<string, StringCollection>();
        }

        /// <summary>
        /// Gets the full oracle metadata.
        /// </summary>
        /// <returns>The oracle metadata.</returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "It's ok")]
        public OracleMetadata GetOracleMetadata(MetadataCredentials metadataCredentials)
        {
            _logger.Trace("Start gathering full oracle metadata");
            OracleMetadata oracleMetadata = new OracleMetadata();
            try
            {
                // The current values are saved so they can be put back after every home has been
                // processed.
                string tempOracleHome = GetEnvironmentVariable(OraHomeVarName);
                string tempTnsAdmin = GetEnvironmentVariable(TnsAdminVarName);
                foreach (OracleHomeSummary oracleHomeInfo in _oracleInteractor.GetOracleSummaryInfo())
                {
                    // Environment variables are process-wide, so anything that reads them while
                    // this home's instances are handled sees this home's settings.
                    SetEnvironmentVariable(OraHomeVarName, oracleHomeInfo.HomePath);
                    SetEnvironmentVariable(TnsAdminVarName, Path.Combine(oracleHomeInfo.HomePath, _networkAdmin));

                    FillTnsNames(oracleHomeInfo);

                    oracleMetadata.Homes.Add(GetFullOracleMetadata(metadataCredentials, oracleHomeInfo));
                }

                // The saved values are restored only when the loop finishes; an exception skips
                // straight to the catch.
                SetEnvironmentVariable(OraHomeVarName, tempOracleHome);
                SetEnvironmentVariable(TnsAdminVarName, tempTnsAdmin);
            }
            catch (Exception exception)
            {
                _logger.ErrorException(exception, "Failed to gather full agent's Oracle metadata");
                // The error is stored on the result rather than thrown, and any homes already
                // added stay in it.
                oracleMetadata.MetadataError = new WCFClientBase.ServerError(exception);
            }
            finally
            {
                // Runs in finally so a status is always produced; a recorded MetadataError adds
                // the ApplicationError flag.
                oracleMetadata.HealthStatus = GetOracleHealthStatus(oracleMetadata);
            }

            _logger.Trace("Finished gathering full oracle metadata");

            return oracleMetadata;
        }

        /// <summary>
        ///     Gets the oracle metadata.
        /// </summary>
        /// <returns>
        ///     The oracle metadata.
        /// </returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "It's ok")]
        public OracleSummaryMetadata GetOracleSummaryMetadata(MetadataCredentials metadataCredentials)
        {
            _logger.Trace("Start gathering full oracle metadata");
            OracleSummaryMetadata oracleSummaryMetadata = new OracleSummaryMetadata();
            try
            {
                // On failure the error is only logged, and Homes keeps whatever value a new
                // OracleSummaryMetadata gives it.
                oracleSummaryMetadata.Homes = _oracleInteractor.GetOracleSummaryInfo();
            }
            catch (Exception exception)
            {
                _logger.ErrorException(exception, "Failed to gather full agent's Oracle metadata");
            }

            _logger.Trace("Finished gathering full oracle metadata");

            return oracleSummaryMetadata;
        }

        /// <summary>
        /// Gets the oracle metadata asynchronously
        /// </summary>
        /// <param name="metadataCredentials">The credentials.</param>
        /// <returns>
        /// The oracle metadata.
        /// </returns>
        public Task<OracleMetadata> GetOracleMetadataAsync(MetadataCredentials metadataCredentials)
        {
            // Gathering runs as a task from the default task factory; GetOracleMetadata already
            // catches its own exceptions and records them in the returned metadata.
            return Task<OracleMetadata>.Factory.StartNew(() => GetOracleMetadata(metadataCredentials)).IgnoreExceptions();
        }

        public Task<OracleSummaryMetadata> GetOracleSummaryMetadataAsync(
            MetadataCredentials metadataCredentials)
        {
            return Task<OracleSummaryMetadata>.Factory.StartNew(() => GetOracleSummaryMetadata(metadataCredentials))
                .IgnoreExceptions();
        }

        /// <summary>
        ///     Verifies the instance credentials.
        /// </summary>
        /// <param name="instanceCredentials">The instance credentials.</param>
        /// <returns>
        ///     True if connection established, default if no connection info.
        /// </returns>
        /// <exception cref="OracleConnectionFailedException">
        ///     If current connected under user that does not have sysadmin
        ///     privileges.
        /// </exception>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "We need to catch all types of exceptions.")]
        public bool VerifyInstanceCredentials(InstanceCredentials instanceCredentials)
        {
            // A null argument returns false without logging or connecting.
            if (instanceCredentials == null)
            {
                return false;
            }

            _logger.Trace("Test connection to Oracle Instance with SID '{0}'", instanceCredentials.InstanceSid);
            // Credentials are turned into connection info using the host name stored on the
            // credentials themselves.
            ConnectionInfo connectionInfo = OracleConnectionHelper.GetConnectionInfo(instanceCredentials);
            if (connectionInfo != null)
            {
                // The helper is disposed when the block is left, including when the exception
                // below is rethrown.
                using (IOracleInteractionHelper oracleInteractionHelper =
                    _oracleInteractionHelperFactory.Create(connectionInfo))
                {
                    try
                    {
                        oracleInteractionHelper.Connect();
                        // Connecting alone is not enough: the connected user must also have
                        // sysadmin permissions, otherwise an OracleConnectionFailedException is
                        // raised, logged and rethrown by the catch below.
                        if (!oracleInteractionHelper.IsConnectedUnderSysadminPermissions())
                        {
                            string errorMessage =
                                SafeFormatter.Format(OracleLocalization.Culture,
                                    OracleLocalization.CurrentUserDoesNotHaveSysAdminPermissions);

                            throw new OracleConnectionFailedException(errorMessage);
                        }

                        return true;
                    }
                    catch (Exception exception)
                    {
                        _logger.ErrorException(exception, "Error during test connection.");
                        // A bare throw keeps the original exception and its stack trace for the
                        // caller.
                        throw;
                    }
                }
            }

            return default(bool);
        }

        /// <summary>
        ///     Gets the TNS names for oracle home.
        /// </summary>
        /// <param name="oracleHomeName">Name of the oracle home.</param>
        /// <returns>
        ///     A collection containing the TNS names.
        /// </returns>
        public StringCollection GetTnsNames(string oracleHomeName)
        {
            _logger.Trace("Get Tns names for Oracle Home '{0}'", oracleHomeName);

            // The lookup uses the dictionary's default string comparer, so it is case-sensitive;
            // an unknown home gets a new empty collection that is not stored.
            if (OraHomeTnsNames != null && OraHomeTnsNames.Any()
                && OraHomeTnsNames.TryGetValue(oracleHomeName, out var oracleHomeTnsNames))
            {
                return oracleHomeTnsNames;
            }

            return new StringCollection();
        }

        [SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity",
            Justification = "It is already quite simple")]
        private static OracleHealthStatus GetOracleHealthStatus(OracleMetadata metadata)
        {
            // Health flags are ORed onto Ok, so several problems can be reported at once.
            OracleHealthStatus healthStatus = OracleHealthStatus.Ok;

            // GetOracleMetadata always passes a created object, so this Unknown branch only
            // applies to other callers.
            if (metadata == null)
            {
                return OracleHealthStatus.Unknown;
            }

            if (metadata.MetadataError != null)
            {
                healthStatus |= OracleHealthStatus.ApplicationError;
            }

            // All instances of all homes are flattened, so a single failing instance sets a flag
            // for the whole machine. With no homes and no error, every Any is false and the result
            // stays Ok.
            List<OracleInstance> allOracleInstancesInformation =
                metadata.Homes.SelectMany(home => home.Instances).ToList();

            if (allOracleInstancesInformation.Any(instance => !instance.IsRunning))
            {
                // Instance is not running
                healthStatus |= OracleHealthStatus.InstanceIsNotRunning;
            }

            if (allOracleInstancesInformation.Any(instance => !instance.IsTnsListenerServiceRunning))
            {
                // TNS listener service is not running
                healthStatus |= OracleHealthStatus.TnsListenerServiceIsNotRunning;
            }

            if (allOracleInstancesInformation.Any(instance => !instance.IsVssWriterServiceRunning))
            {
                // VSS writer service is not running
                healthStatus |= OracleHealthStatus.VssWriterServiceIsNotRunning;
            }

            // Returns early because the remaining checks dereference instance.Database; one
            // instance without database information stops the checks for every instance.
            if (allOracleInstancesInformation.Any(instance => instance.Database == null))
            {
                // Database information is not available.
                healthStatus |= OracleHealthStatus.NoAccessToDatabaseInformation;
                return healthStatus;
            }

            if (allOracleInstancesInformation.Any(instance => instance.Database.IsInBackupMode))
            {
                // Database is in backup mode.
                healthStatus |= OracleHealthStatus.DatabaseIsInBackupMode;
            }

            // An instance that is not Open, or a database opened read-only, makes the database
            // unavailable and skips the archive-log check. For example, one open read-write
            // instance in no-archive mode plus one mounted instance yields DatabaseIsNotAvailable
            // without MinorIssuesDetected.
            if (allOracleInstancesInformation.Any(
                x => x.Status != InstanceStatus.Open || x.Database.OpenMode == DatabaseOpenMode.ReadOnly))
            {
                // Database is not available.
                healthStatus |= OracleHealthStatus.DatabaseIsNotAvailable;
                return healthStatus;
            }

            // Reached only when every instance is open and not read-only; a non-archive-log
            // database counts as a minor issue.
            if (allOracleInstancesInformation.Any(instance => instance.Database.LogMode != LogMode.ArchiveLog))
            {
                // Database is not in archive log mode.
                healthStatus |= OracleHealthStatus.MinorIssuesDetected;
            }

            return healthStatus;
        }

        private OracleHome GetFullOracleMetadata(MetadataCredentials metadataCredentials,
            OracleHomeSummary oracleHomeSummary)
        {
            // The listener state is known per home and is copied onto every instance of that home.
            OracleHome oracleHome = new OracleHome
            {
                Name = oracleHomeSummary.Name,
                DatabaseEdition = oracleHomeSummary.DatabaseEdition,
                BasePath = oracleHomeSummary.BasePath,
                HomePath = oracleHomeSummary.HomePath,
                Instances = new OracleInstanceCollection(oracleHomeSummary.Instances.Select(item => new OracleInstance
                {
                    Name = item.Name,
                    IsRunning = item.IsRunning,
                    IsTnsListenerServiceRunning = oracleHomeSummary.IsTnsListenerRunning,
                    IsVssWriterServiceRunning = item.IsVssWriterServiceRunning,
                    Version = item.Version,
                    OracleHomePath = oracleHomeSummary.HomePath,
                    OracleHomeName = oracleHomeSummary.Name
                }).ToList())
            };

            // The timing covers helper creation and metadata gathering for all instances of this
            // home.
            Stopwatch sw = new Stopwatch();
            sw.Start();

            foreach (OracleInstance instance in oracleHome.Instances)
            {
                _logger.Trace("Gathering metadata for Oracle instance '{0}'", instance.Name);
                // Credentials are matched by instance name against SID, ignoring case; without a
                // match, OS authentication as "/" on this machine's default port 1521 is used.
                var connectionInfo = OracleConnectionHelper.GetConnectionInfo(metadataCredentials, instance);
                // Each instance gets its own helper, which is disposed before the next instance is
                // handled.
                using (IOracleInteractionHelper oracleInteractionHelper =
                    _oracleInteractionHelperFactory.Create(connectionInfo))
                {
                    GatherFullInstanceMetadata(instance, oracleInteractionHelper);
                }
            }

            sw.Stop();

            _logger.Debug("{0}: Create Oracle interaction helper and get full Oracle home metadata took: {1}",
                oracleHome.Name, sw.Elapsed);

            return oracleHome;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes",
            Justification = "It's ok")]
        private void GatherFullInstanceMetadata(OracleInstance instance,
            IOracleInteractionHelper oracleInteractionHelper)
        {
            Stopwatch sw = new Stopwatch();
            sw.Start();

            try
            {
                oracleInteractionHelper.FillOracleInstanceMetadata(instance);
            }
            catch (Exception exception)
            {
                // The failure is recorded on the instance and not rethrown, so the remaining
                // instances of the home are still gathered.
                instance.MetadataError = new WCFClientBase.ServerError(exception);
                string message = SafeFormatter.Format(MetadataLocalization.Culture,
                    MetadataLocalization.ErrorGatheringFullOracleMetadata, instance.Name);

                // Log only first error for instance
                if (!_instancesWhoseErrorLogged.Contains(instance.Name))
                {
                    _logger.DebugException(exception, message);
                    _instancesWhoseErrorLogged.Add(instance.Name);
                }
                else
                {
                    _logger.TraceException(exception, message);
                }
            }

            sw.Stop();

            _logger.Debug("{0}: Get full Oracle instance metadata took: {1}", instance.Name, sw.Elapsed);
        }

        private void FillTnsNames(OracleHomeSummary oracleHomeSummary)
        {
            StringCollection tnsNames = new StringCollection();
            // Without RegexOptions.Multiline, ^ matches only the start of the text, so the \n
            // alternative covers later lines. For "ORCL = (DESCRIPTION=...", [^\(] takes "O", the
            // class takes "RCL", and " = (" completes the match. Lines starting with "(" after
            // their indentation do not match, because the name class cannot match "(".
            const string tnsPattern = @"(^|[\n]{1})[\s]*[^\(][a-zA-Z0-9_.,]+[\s]*=[\s]*\(";
            string tnsFilePath = Path.Combine(oracleHomeSummary.HomePath, _networkAdmin, TnsFileName);
            if (File.Exists(tnsFilePath))
            {
                // The whole file is read into memory and matched in one call.
                MatchCollection tnsMatches = Regex.Matches(File.ReadAllText(tnsFilePath), tnsPattern);
                foreach (Match match in tnsMatches)
                {
                    // Trim removes the leading newline that the \n alternative pulls into the
                    // match. For "\nORCL = (" the value becomes "ORCL = (", the text before "=" is
                    // "ORCL ", and trimming gives "ORCL". IndexOf always finds "=" because the
                    // pattern requires one.
                    string value = match.Value.Trim();
                    tnsNames.Add(value.Substring(0, value.IndexOf("=", StringComparison.Ordinal)).Trim());
                }
            }
            else
            {
                // A missing file is only traced; the home still gets an empty collection stored
                // below.
                _logger.Trace("Can not find {0} file.", tnsFilePath);
            }

            // A repeated pass for the same home name replaces the earlier list, so entries from
            // previous passes do not pile up.
            if (OraHomeTnsNames.ContainsKey(oracleHomeSummary.Name))
            {
                OraHomeTnsNames[oracleHomeSummary.Name] = tnsNames;
            }
            else
            {
                OraHomeTnsNames.Add(oracleHomeSummary.Name, tnsNames);
            }
        }
    }
}
