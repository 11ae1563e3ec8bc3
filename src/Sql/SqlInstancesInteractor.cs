/*
 * Finds SQL Server database-engine services on the local machine, reports each one's version,
 * install folder and running state, and starts or stops a service by name.
 * GetSupportedInstancesSummaryInfo filters the Windows service list by name and reads each match's
 * image path. It passes that path through GetInstanceVersion to GetVersion, which maps the
 * executable's product major and minor numbers to a SqlServerVersion. StartService and StopService
 * each look the service up in a fresh list and return early when it is missing or already in the
 * target state. Otherwise they wait up to the given timeout and turn the final status into a
 * SqlInteractionAction. No instance state is kept; only the static logger and constants are
 * shared.
 */
namespace Replay.Common.Implementation.Sql
{
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.ServiceProcess;
    using Replay.Common.Contracts.Metadata.Sql;
    using Replay.Common.Contracts.Metadata.Storage;
    using Replay.Common.Contracts.Sql;
    using Replay.Common.Contracts.WindowsServices;
    using Replay.Localization.Base.Contracts;
    using Replay.Logging;
    using WCFClientBase;

    /// <summary>
    /// Instances interactor
    /// </summary>
    public class SqlInstancesInteractor : ISqlInstancesInteractor
    {
        /// <summary>
        /// Name of default SQL instance on machine.
        /// </summary>
        public const string DefaultMSSqlInstanceName = @"MSSQLSERVER";

        /// <summary>
        /// Version for SQL Server 2005.
        /// </summary>
        private static readonly Version MSSql2005Version = new Version(9, 0);

        /// <summary>
        /// Version for SQL Server 2008.
        /// </summary>
        private static readonly Version MSSql2008Version = new Version(10, 0);

        /// <summary>
        /// Version for SQL Server 2008 R2.
        /// </summary>
        private static readonly Version MSSql2008R2Version = new Version(10, 50);

        /// <summary>
        /// Version for SQL Server 2012.
        /// </summary>
        private static readonly Version MSSql2012Version = new Version(11, 0);

        /// <summary>
        /// Version for SQL Server 2014.
        /// </summary>
        private static readonly Version MSSql2014Version = new Version(12, 0);

        /// <summary>
        /// Version for SQL Server 2016.
        /// </summary>
        private static readonly Version MSSql2016Version = new Version(13, 0);

        /// <summary>
        /// Version for SQL Server 2017.
        /// </summary>
        private static readonly Version MSSql2017Version = new Version(14, 0);

        /// <summary>
        /// Version for SQL Server 2019.
        /// </summary>
        private static readonly Version MSSql2019Version = new Version(15, 0);

        /// <summary>
        /// Version for SQL Server 2022.
        /// </summary>
        private static readonly Version MSSql2022Version = new Version(16, 0);

        /// <summary>
        /// Start of MS SQL instance names.
        /// </summary>
        private const string MSPrefixInstance = "MSSQL$";

        /// <summary>
        /// Instance backup name.
        /// </summary>
        public static readonly string MSBackupInstanceName = "MSDPM";

        /// <summary>
        /// Internal instance.
        /// </summary>
        public static readonly string MSInternalInstance = "MSFT$MICROSOFT##SSEE";

        /// <summary>
        /// Internal instance for SQl Server 2012 (and possibly higher versions).
        /// </summary>
        [SuppressMessage("StyleCop.CSharp.DocumentationRules", "SA1650:ElementDocumentationMustBeSpelledCorrectly", Justification = "Spelling is correct in context.")]
        public static readonly string MSInternalInstance2012 = "MSSQL$CONTOSOR1WKS";

        /// <summary>
        /// Folder on SQL Server install path for binaries.
        /// </summary>
        private const string MSSqlBinDirectoryName = "Binn";

        /// <summary>
        /// Unsupported versions list
        /// </summary>
        [SuppressMessage("Microsoft.Security", "CA2105:ArrayFieldsShouldNotBeReadOnly", Justification = "It should be read-only")]
        public static readonly SqlServerVersion[] UnsupportedSqlServers = new SqlServerVersion[] { };

        /// <summary>
        /// Logger instance.
        /// </summary>
        private static readonly ILogger _logger = LoggerFactory.GetLogger();

        /// <summary>
        /// Get supported instances on machine.
        /// </summary>
        /// <returns>List of all supported instances installed on machine.</returns>
        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", Justification = "not misspelled", MessageId = "ServiceController")]
        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", Justification = "not misspelled", MessageId = "GetServices")]
        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", Justification = "not misspelled", MessageId = "GetSupportedInstancesSummaryInfo")]
        public IEnumerable<InstanceSummary> GetSupportedInstancesSummaryInfo()
        {
            // Results are collected eagerly, so the caller gets a finished collection that does
            // not enumerate services again.
            Collection<InstanceSummary> instances = new Collection<InstanceSummary>();
            _logger.Trace("GetSupportedInstancesSummaryInfo starting");
            // The service list is read once. The filter keeps the default instance name, compared
            // case-insensitively, and any name that starts with the named-instance prefix and
            // contains none of the backup or internal instance names, all compared in upper case.
            ServiceController[] services = ServiceController.GetServices();
            foreach (ServiceController service in services.Where(
                service => ((string.Compare(service.ServiceName, DefaultMSSqlInstanceName, StringComparison.OrdinalIgnoreCase) == 0)
                            || (service.ServiceName.StartsWith(MSPrefixInstance, StringComparison.OrdinalIgnoreCase)
                                && !service.ServiceName.ToUpperInvariant().Contains(MSBackupInstanceName.ToUpperInvariant())
                                && !service.ServiceName.ToUpperInvariant().Contains(MSInternalInstance.ToUpperInvariant())
                                && !service.ServiceName.ToUpperInvariant().Contains(MSInternalInstance2012.ToUpperInvariant())))))
            {
                _logger.Trace("Service {0} found", service.ServiceName);
                string commandLine = service.GetImagePath();
                _logger.Trace("SQL instance {0} command line is {1}", service, commandLine);
                // An image path that is null or names no existing file yields Undefined, and such
                // a service is skipped by the check below.
                SqlServerVersion instanceVersion = GetInstanceVersion(commandLine);
                _logger.Trace("Version of {0} is {1}", service.ServiceName, instanceVersion);
                // UnsupportedSqlServers is empty, so only Undefined excludes an instance here.
                // Adding a version to that array removes matching instances from the result
                // without other changes.
                if ((instanceVersion != SqlServerVersion.Undefined) && !UnsupportedSqlServers.Contains(instanceVersion))
                {
                    // Replace is case-sensitive and strips the prefix wherever it occurs:
                    // MSSQL$INST1 becomes INST1, and MSSQLSERVER stays as it is. IsRunning
                    // reflects the status read when the service list was built.
                    InstanceSummary summary = new InstanceSummary
                    {
                        Name = string.Format(CultureInfo.InvariantCulture, service.ServiceName.Replace(MSPrefixInstance, string.Empty)),
                        Version = instanceVersion,
                        IsRunning = service.Status == ServiceControllerStatus.Running
                    };
                    if (commandLine != null)
                    {
                        // The directory is the folder holding the executable, with any file name
                        // removed, e.g. C:\SQL\MSSQL\Binn\sqlservr.exe gives C:\SQL\MSSQL\Binn.
                        string path = Path.GetDirectoryName(commandLine);
                        DirectoryInfo directoryInfo = new DirectoryInfo(path);
                        // The folder-name comparison is case-sensitive. When the executable sits
                        // in Binn, the install path moves up one level, so the example above
                        // becomes C:\SQL\MSSQL; any other folder is kept as the install path.
                        if (directoryInfo.Name == MSSqlBinDirectoryName)
                        {
                            path = directoryInfo.Parent.FullName;
                        }

                        summary.InstallPath = path;
                        // The volume is the root of the executable's folder, e.g. C:\, which is
                        // also the root of the install path chosen above.
                        summary.InstallVolume = new VolumeName(directoryInfo.Root.FullName);
                    }

                    instances.Add(summary);
                }
            }

            // Returns an empty collection when no service matches or every matching service has an
            // Undefined version.
            return instances;
        }

        /// <summary>
        /// Is any instance running.
        /// </summary>
        /// <returns>True if any instance is running</returns>
        public static bool IsAnySqlServerInstanceRunning()
        {
            // This filter differs from the one in GetSupportedInstancesSummaryInfo. Here the
            // default-name and backup-name checks are case-sensitive and the two internal instance
            // names are not excluded, so a running internal instance makes this return true.
            ServiceController[] services = ServiceController.GetServices();
            return services.Any(
                service => (((service.ServiceName == DefaultMSSqlInstanceName) ||
                             (service.ServiceName.StartsWith(MSPrefixInstance, StringComparison.OrdinalIgnoreCase) && !service.ServiceName.Contains(MSBackupInstanceName)))
                            && (service.Status == ServiceControllerStatus.Running)));
        }

        /// <summary>
        /// Stop service.
        /// </summary>
        /// <param name="serviceName">Service name</param>
        /// <param name="timeout">The timeout</param>
        /// <returns>Result of operation. True - if operation completed successfully</returns>
        public SqlInteractionResult StopService(string serviceName, TimeSpan timeout)
        {
            // Lookup is by exact, case-sensitive service name over a fresh service list. A missing
            // service is reported through Error with action None rather than thrown.
            ServiceController service = ServiceController.GetServices().FirstOrDefault(x => x.ServiceName == serviceName);

            if (service == null)
            {
                return new SqlInteractionResult
                {
                    Error = new ServerError(new ArgumentNullException(nameof(serviceName), SqlLocalization.ReferenceOnServicecontrollerIsNull)),
                    InteractionAction = SqlInteractionAction.None
                };
            }

            // An already stopped service is reported as ServiceStopped with no Error, and Stop is
            // not called.
            if (service.Status == ServiceControllerStatus.Stopped)
            {
                return new SqlInteractionResult
                {
                    InteractionAction = SqlInteractionAction.ServiceStopped
                };
            }

            _logger.Trace("Stop service");
            var interactionResult = new SqlInteractionResult();
            try
            {
                // Stop returns once the request is sent; the wait that follows is what makes this
                // method block for up to timeout.
                service.Stop();
                // WaitForStatus throws System.ServiceProcess.TimeoutException when the timeout
                // elapses; it is caught below and reported as a failed stop.
                service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                // Refresh reloads Status, which ServiceController otherwise keeps from its earlier
                // read, so the trace and the final check see the state after the wait.
                service.Refresh();
                _logger.Trace(service.Status == ServiceControllerStatus.Stopped ? "Stopped {0} successfully" : "{0} was not stopped successfully", service.DisplayName);
            }
            catch (Exception ex) when (ex is Win32Exception || ex is InvalidOperationException || ex is System.ServiceProcess.TimeoutException)
            {
                // Only Win32, invalid-operation and wait-timeout exceptions are caught here; any
                // other exception leaves the method without a result.
                var strError = SafeFormatter.Format(SqlLocalization.Culture, SqlLocalization.ServiceFailedToStop, service.DisplayName);
                _logger.ErrorException(ex, strError);
                interactionResult.Error = new ServerError(ex);
            }

            // The outcome is decided from the refreshed status, so after a caught exception
            // the action can still be ServiceStopped if the service did stop, with Error set as
            // well.
            interactionResult.InteractionAction = service.Status == ServiceControllerStatus.Stopped ? SqlInteractionAction.ServiceStopped : SqlInteractionAction.ServiceStoppingFailed;
            // Error and InteractionAction are set independently, so callers should inspect both
            // fields.
            return interactionResult;
        }

        /// <summary>
        /// Start service.
        /// </summary>
        /// <param name="serviceName">Service name</param>
        /// <param name="isMountBack">if set to <c>true</c> [is mount back].</param>
        /// <param name="timeout">The timeout</param>
        /// <returns>Result of start operation</returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "ok")]
        public SqlInteractionResult StartService(string serviceName, bool isMountBack, TimeSpan timeout)
        {
            // As in StopService, a missing or differently cased name gives action None with an
            // ArgumentNullException wrapped in Error.
            ServiceController service = ServiceController.GetServices().FirstOrDefault(x => x.ServiceName == serviceName);

            if (service == null)
            {
                return new SqlInteractionResult
                {
                    Error = new ServerError(new ArgumentNullException(nameof(serviceName), SqlLocalization.ReferenceOnServicecontrollerIsNull)),
                    InteractionAction = SqlInteractionAction.None
                };
            }

            // A running service counts as done without calling Start; isMountBack only chooses
            // which success action is reported.
            if (service.Status == ServiceControllerStatus.Running)
            {
                return new SqlInteractionResult
                {
                    InteractionAction = isMountBack ? SqlInteractionAction.ServiceMountBackModeDone : SqlInteractionAction.ServiceStarted
                };
            }

            // Unlike StopService, the catch below accepts every exception type, so failures from
            // Start, the wait or Refresh all become Error instead of propagating.
            _logger.Trace("Start service. Waiting timeout value: " + timeout);
            var interactionResult = new SqlInteractionResult();
            try
            {
                service.Start();
                service.WaitForStatus(ServiceControllerStatus.Running, timeout);
                // Refresh is needed for the same reason as in StopService: without it, Status
                // would still show the value read before Start.
                service.Refresh();
                _logger.Trace(service.Status == ServiceControllerStatus.Running ? "Start service {0} successfully" : "{0} was not started successfully", service.DisplayName);
            }
            catch (Exception ex)
            {
                var strError = SafeFormatter.Format(SqlLocalization.Culture, SqlLocalization.ServiceFailedToStart, service.DisplayName);
                _logger.ErrorException(ex, strError);
                interactionResult.Error = new ServerError(ex);
            }

            // Example: when the service is Running, isMountBack true gives
            // ServiceMountBackModeDone and false gives ServiceStarted. Any other status gives
            // ServiceNotStarted, and Error may also be set when an exception was caught.
            interactionResult.InteractionAction = service.Status == ServiceControllerStatus.Running
                                                      ? isMountBack ? SqlInteractionAction.ServiceMountBackModeDone : SqlInteractionAction.ServiceStarted
                                                      : SqlInteractionAction.ServiceNotStarted;
            return interactionResult;
        }

        /// <summary>
        /// Return SqlVersion from image path string.
        /// </summary>
        /// <param name="imagePath">Image path string</param>
        /// <returns>SqlVersion</returns>
        private static SqlServerVersion GetInstanceVersion(string imagePath)
        {
            // Undefined is returned without touching the file when the path is null or does not
            // exist.
            SqlServerVersion instanceVersion = SqlServerVersion.Undefined;
            if (imagePath != null && File.Exists(imagePath))
            {
                FileVersionInfo fileVersionInfo = FileVersionInfo.GetVersionInfo(imagePath);
                // ProductVersion must parse as a Version string of two to four numeric parts;
                // otherwise the Version constructor throws and the exception reaches the caller of
                // GetSupportedInstancesSummaryInfo.
                instanceVersion = GetVersion(new Version(fileVersionInfo.ProductVersion));
            }

            return instanceVersion;
        }

        /// <summary>
        /// Gets the version.
        /// </summary>
        /// <param name="version">The version.</param>
        /// <returns>Sql version</returns>
        public static SqlServerVersion GetVersion(Version version)
        {
            // Only Major decides the result, except for major 10, where Minor separates 2008 from
            // 2008 R2. The argument must not be null, since Major is read directly.
            SqlServerVersion instanceVersion = SqlServerVersion.Undefined;

            if (version.Major == MSSql2005Version.Major)
            {
                instanceVersion = SqlServerVersion.MSSql2005;
            }
            else if (version.Major == MSSql2008Version.Major)
            {
                // Both minor checks run in turn. For example, 10.0 gives MSSql2008, 10.50 gives
                // MSSql2008R2, and 10.25 matches neither minor and stays Undefined.
                if (version.Minor == MSSql2008Version.Minor)
                {
                    /* Warning!!! 2008R2 has same version as 2008 */
                    instanceVersion = SqlServerVersion.MSSql2008;
                }

                if (version.Minor == MSSql2008R2Version.Minor)
                {
                    instanceVersion = SqlServerVersion.MSSql2008R2;
                }
            }
            else if (version.Major == MSSql2012Version.Major)
            {
                // Build and revision parts are ignored, so any 11.x version, e.g. 11.0.7001, maps
                // to MSSql2012.
                instanceVersion = SqlServerVersion.MSSql2012;
            }
            else if (version.Major == MSSql2014Version.Major)
            {
                instanceVersion = SqlServerVersion.MSSql2014;
            }
            else if (version.Major == MSSql2016Version.Major)
            {
                instanceVersion = SqlServerVersion.MSSql2016;
            }
            else if (version.Major == MSSql2017Version.Major)
            {
                instanceVersion = SqlServerVersion.MSSql2017;
            }
            else if (version.Major == MSSql2019Version.Major)
            {
                instanceVersion = SqlServerVersion.MSSql2019;
            }
            else if (version.Major == MSSql2022Version.Major)
            {
                instanceVersion = SqlServerVersion.MSSql2022;
            }

            // Majors outside the listed range of 9 to 16, such as 8 or 17, fall through every
            // branch and return Undefined, which GetSupportedInstancesSummaryInfo treats as
            // unsupported.
            return instanceVersion;
        }
    }
}
