/*
 * Discovers local Oracle homes and instances and starts or stops Windows services for them.
 * GetOracleSummaryInfo reads the KEY_ subkeys under HKLM\SOFTWARE\ORACLE and keeps each home that
 * has at least one matching TNS listener service. For each kept home, GetInstancesSummaryInfo
 * collects the OracleService services whose executable lies under that home and which also have an
 * OracleVssWriter service. StartService and StopService find a service by exact name and report
 * the outcome as an OracleInteractionResult. That outcome is read from the service status after
 * the attempt. StartService retries through StartServiceWithRetryInternal using the RetryCount and
 * Delay constants.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using ServiceController = System.ServiceProcess.ServiceController;
using ServiceControllerStatus = System.ServiceProcess.ServiceControllerStatus;

using Replay.Common.Contracts.Metadata.Oracle;
using Replay.Common.Contracts.Oracle;
using Replay.Common.Contracts.WindowsServices;
using Replay.Common.Contracts.Win32Api;
using Replay.Common.Implementation.Metadata;
using Replay.Common.Implementation.Metadata.Oracle;
using Replay.Localization.Base.Contracts;
using Replay.Logging;

namespace Replay.Common.Implementation.Oracle
{
    public class OracleInteractor : IOracleInteractor
    {
        // Here we need to parse Oracle registry to get Oracle Homes
        private const string OracleRegistryBaseKeyPath = @"SOFTWARE\ORACLE";

        /// <summary>
        /// Instance services are named this prefix followed by the SID, so OracleServiceORCL stands
        /// for instance ORCL.
        /// </summary>
        private const string OracleServicePrefix = "OracleService";

        /// <summary>
        /// The VSS writer service name for an instance is this prefix plus the instance name that
        /// GetInstancesSummaryInfo derives.
        /// </summary>
        private const string OracleVssWriterPrefix = "OracleVssWriter";

        private const string TnsListenerSuffix = "TNSListener";

        // Constants to parse necessary records from Oracle registry. Don't rename
        private const string RegistryOraDbPathPrefix = "KEY_"; // Prefix to find necessary section in HL Registry

        /// <summary>
        /// These four value names are read from each KEY_ subkey. Only the home name and home path
        /// are required; the bundle name and base path fall back to empty strings.
        /// </summary>
        private const string OracleHomeNameKey = "ORACLE_HOME_NAME";
        private const string OracleBundleNameKey = "ORACLE_BUNDLE_NAME";
        private const string OracleBaseKey = "ORACLE_BASE";
        private const string OracleHomeKey = "ORACLE_HOME";
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        private const string InstallPathType = "install";
        /// <summary>
        /// This value is also the first part of the TNS listener service name built in
        /// GetOracleSummaryInfo, besides being passed to the volume lookup as a path type.
        /// </summary>
        private const string PathType = "Oracle";

        /// <summary>
        /// StartServiceWithRetryInternal makes at most this many start attempts. It sleeps Delay
        /// milliseconds after each failed attempt, 3 seconds in total when all ten fail.
        /// </summary>
        private const int RetryCount = 10;
        private const int Delay = 300;

        /// <summary>
        /// This helper is used only to resolve the volume of a home path for instances that have a
        /// VSS writer service.
        /// </summary>
        private readonly MetadataPathHelper _metadataPathHelper;

        public OracleInteractor(IWin32 win32)
        {
            _metadataPathHelper = new MetadataPathHelper(win32, _logger);
        }

        /// <inheritdoc />
        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "GetOracleSummaryInfo", Justification = "It's ok. Warning only in log string.")]
        public OracleHomeSummaryCollection GetOracleSummaryInfo()
        {
            _logger.Trace("GetOracleSummaryInfo starting");

            // Get Oracle Homes. Here we need to parse Oracle registry
            var summaryInfo = new OracleHomeSummaryCollection();

            // If the base key does not exist, OpenSubKey yields null and an empty collection is
            // returned.
            using (var serviceControllerRegistryKey = Registry.LocalMachine.OpenSubKey(OracleRegistryBaseKeyPath))
            {
                if (serviceControllerRegistryKey != null)
                {
                    // Only subkeys whose names start with KEY_, in any letter case, are treated as
                    // Oracle homes; other subkeys are ignored.
                    var keyRecords = serviceControllerRegistryKey.GetSubKeyNames().Where(i => i.StartsWith(RegistryOraDbPathPrefix, StringComparison.OrdinalIgnoreCase));

                    foreach (var dbKeyName in keyRecords)
                    {
                        var dbKey = serviceControllerRegistryKey.OpenSubKey(dbKeyName);

                        if (dbKey != null)
                        {
                            _logger.Trace("Found Oracle Home registry key: {0}", dbKey);

                            var name = dbKey.GetValue(OracleHomeNameKey);
                            var edition = dbKey.GetValue(OracleBundleNameKey);
                            var oraBase = dbKey.GetValue(OracleBaseKey);
                            var home = dbKey.GetValue(OracleHomeKey);

                            // A home without both a name and a home path is skipped without a log
                            // entry.
                            if (name != null && home != null)
                            {
                                _logger.Trace("Getting information for Oracle home name {0}", name);

                                // For a home named OraDb11g_home1 the pattern is
                                // OracleOraDb11g_home1TNSListener. Any service whose name starts
                                // with it, ignoring case, counts as that home's listener.
                                var oracleTnsListenerServiceNamePattern = String.Format(CultureInfo.InvariantCulture, "{0}{1}{2}", PathType, name, TnsListenerSuffix);

                                var listenerServices = ServiceController.GetServices()
                                                                        .Where(x =>
                                                                               !String.IsNullOrEmpty(x.ServiceName) &&
                                                                               x.ServiceName.StartsWith(oracleTnsListenerServiceNamePattern, StringComparison.OrdinalIgnoreCase))
                                                                        .ToList();

                                // Homes with no listener service at all are left out of the
                                // result, even when their registry data is complete.
                                if (listenerServices.Any())
                                {
                                    _logger.Trace("Detected Oracle TNS Listener services: {0}", String.Join(", ", listenerServices.Select(x => x.ServiceName)));

                                    var homeSummary = new OracleHomeSummary
                                    {
                                        Name = name.ToString(),
                                        DatabaseEdition = edition != null ? edition.ToString() : String.Empty,
                                        BasePath = oraBase != null ? oraBase.ToString() : String.Empty,
                                        HomePath = home.ToString(),
                                        IsTnsListenerRunning = listenerServices.Any(x => x.Status == ServiceControllerStatus.Running)
                                    };

                                    // The instance lookup queries the service list again for each
                                    // home.
                                    homeSummary.Instances = GetInstancesSummaryInfo(homeSummary.HomePath);

                                    summaryInfo.Add(homeSummary);
                                }
                            }
                        }
                    }
                }
            }

            _logger.Trace("GetOracleSummaryInfo finished.");

            return summaryInfo;
        }

        /// <summary>
        /// Builds OracleService plus the instance name and compares it to service names, ignoring
        /// case. A missing service gives false, the same as a service that exists but is not
        /// running.
        /// </summary>
        public static Boolean IsOracleInstanceRunning(String instanceName)
        {
            var instanceService =
                ServiceController.GetServices().FirstOrDefault(i => i.ServiceName.Equals(SafeFormatter.Format(CultureInfo.InvariantCulture, "{0}{1}", OracleServicePrefix, instanceName), StringComparison.OrdinalIgnoreCase));

            return instanceService != null && instanceService.Status == ServiceControllerStatus.Running;
        }

        /// <inheritdoc />
        public OracleInteractionResult StopService(String serviceName, TimeSpan timeout)
        {
            // The name match is exact and case-sensitive, unlike the prefix matches used during
            // discovery.
            var service = ServiceController.GetServices().FirstOrDefault(x => x.ServiceName == serviceName);

            // An unknown service name yields action None together with an error, and nothing is
            // stopped.
            if (service == null)
            {
                return new OracleInteractionResult
                {
                    Error = new WCFClientBase.ServerError(new ArgumentNullException("serviceName", OracleLocalization.ReferenceOnServicecontrollerIsNull)),
                    InteractionAction = OracleInteractionAction.None
                };
            }

            // An already stopped service reports Stop with no error, so callers cannot tell it
            // apart from a stop that this call performed.
            if (service.Status == ServiceControllerStatus.Stopped)
            {
                return new OracleInteractionResult
                {
                    InteractionAction = OracleInteractionAction.Stop
                };
            }

            _logger.Trace("Stop service");

            var oracleInteractionResult = new OracleInteractionResult();

            try
            {
                // A Win32Exception, an InvalidOperationException from Stop or a TimeoutException
                // from WaitForStatus is caught here and reported as a failed stop.
                service.Stop();
                service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                // Refresh reloads the status so the log line and the final action below see the
                // state after the wait.
                service.Refresh();

                _logger.Trace(service.Status == ServiceControllerStatus.Stopped ? "Stopped {0} successfully" : "{0} was not stopped successfully", service.DisplayName);
            }
            catch (Exception exception) when (exception is System.ComponentModel.Win32Exception || exception is InvalidOperationException || exception is System.ServiceProcess.TimeoutException)
            {
                var errorMsg = OracleLocalization.Culture.SafeFormat(OracleLocalization.ServiceFailedToStop, service.DisplayName);
                _logger.ErrorException(exception, errorMsg);

                oracleInteractionResult.Error = new WCFClientBase.ServerError(exception);
            }

            // The action comes from the status even when an exception was caught. A service that
            // stopped despite a timeout therefore reports Stop with Error still set.
            oracleInteractionResult.InteractionAction = service.Status == ServiceControllerStatus.Stopped ? OracleInteractionAction.Stop : OracleInteractionAction.StopFailed;

            return oracleInteractionResult;
        }

        /// <inheritdoc />
        public OracleInteractionResult StartOracleServices(IList<String> serviceNames, TimeSpan timeout)
        {
            // ToList forces every service to be started one after another before any result is
            // inspected, so a failure does not stop later services from being tried. An empty list
            // makes the First call below throw InvalidOperationException.
            var interactionResults = serviceNames.Select(serviceName => StartService(serviceName, timeout)).ToList();

            // A result counts as failed when it carries an error or its action is anything other
            // than Start, such as None for an unknown name or StartFailed.
            var firstErrorResult = interactionResults.FirstOrDefault(x => x.Error != null || x.InteractionAction != OracleInteractionAction.Start);

            // The first error or failed start wins. With none, the result of the first service
            // stands for all of them.
            return firstErrorResult ?? interactionResults.First();
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "ok")]
        public OracleInteractionResult StartService(String serviceName, TimeSpan timeout)
        {
            // This is the same exact, case-sensitive lookup as in StopService. Unknown names give
            // action None with an error, and a running service gives Start with no error.
            var service = ServiceController.GetServices().FirstOrDefault(x => x.ServiceName == serviceName);

            if (service == null)
            {
                return new OracleInteractionResult
                {
                    Error = new WCFClientBase.ServerError(new ArgumentNullException("serviceName", OracleLocalization.ReferenceOnServicecontrollerIsNull)),
                    InteractionAction = OracleInteractionAction.None
                };
            }

            if (service.Status == ServiceControllerStatus.Running)
            {
                return new OracleInteractionResult
                {
                    InteractionAction = OracleInteractionAction.Start
                };
            }

            _logger.Trace("Start service. Waiting timeout value: " + timeout);

            var oracleInteractionResult = new OracleInteractionResult();

            try
            {
                // Failed attempts are logged inside the retry helper and are not rethrown. The
                // outcome is therefore decided by the status check after this block.
                StartServiceWithRetryInternal(service, timeout, RetryCount, Delay);
            }
            catch (Exception exception)
            {
                var errorMsg = OracleLocalization.Culture.SafeFormat(OracleLocalization.ServiceFailedToStart, service.DisplayName);
                _logger.ErrorException(exception, errorMsg);
                oracleInteractionResult.Error = new WCFClientBase.ServerError(exception);
            }

            // Start is reported only if the service status reads Running at this point; otherwise
            // the action is StartFailed, with or without an error.
            oracleInteractionResult.InteractionAction = service.Status == ServiceControllerStatus.Running ? OracleInteractionAction.Start : OracleInteractionAction.StartFailed;

            return oracleInteractionResult;
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "We need to catch all exceptions here to provide retry logic.")]
        private static void StartServiceWithRetryInternal(ServiceController service, TimeSpan timeout, Int32 retryCount, Int32 delay)
        {
            // Each attempt can wait up to the full timeout, so the worst case is about RetryCount
            // times the timeout plus the sleeps. After the last failure the method returns without
            // throwing.
            Int32 iteratorCounter = 0;
            while (iteratorCounter < retryCount)
            {
                try
                {
                    service.Start();
                    service.WaitForStatus(ServiceControllerStatus.Running, timeout);
                    service.Refresh();

                    _logger.Trace(service.Status == ServiceControllerStatus.Running ? "Start service {0} successfully" : "{0} was not started successfully", service.DisplayName);

                    // The first attempt that gets through WaitForStatus ends the loop. Reaching
                    // this line does not by itself prove the refreshed status is Running; the log
                    // line reports either case.
                    return;
                }
                catch (Exception)
                {
                    // The logged attempt number is zero-based, so the first failure is reported as
                    // try 0.
                    _logger.Debug("Oracle service '{0}' failed to start from {1} try.", service.DisplayName, iteratorCounter);
                }

                Thread.Sleep(delay);
                iteratorCounter++;
            }
        }

        /// <summary>
        /// Get the summary information for Oracle Instances
        /// </summary>
        /// <param name="oracleHomePath">OracleHome to get Instances for</param>
        /// <returns>The summary information</returns>
        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "GetInstancesSummaryInfo", Justification = "It's ok. Warning only in log string.")]
        private OracleInstanceSummaryCollection GetInstancesSummaryInfo(String oracleHomePath)
        {
            //Go thru the services to get the instances
            var summaryInfo = new OracleInstanceSummaryCollection();

            _logger.Trace("GetInstancesSummaryInfo starting");

            // The service list is read once per call, and every service whose name starts with
            // OracleService, ignoring case, is a candidate instance.
            var instancesServices = ServiceController.GetServices().Where(i => i.ServiceName.StartsWith(OracleServicePrefix, StringComparison.OrdinalIgnoreCase)).ToList();

            foreach (var instance in instancesServices)
            {
                _logger.Trace("Service {0} found", instance.ServiceName);

                var imagePath = instance.GetImagePath();

                // A service belongs to the home when its executable path begins with the home
                // path, ignoring case. Services with no image path are skipped.
                if (!String.IsNullOrEmpty(imagePath) && imagePath.StartsWith(oracleHomePath, StringComparison.OrdinalIgnoreCase))
                {
                    _logger.Trace("Oracle instance {0} command line is {1}", instance, imagePath);

                    var versions = GetOracleInstanceVersion(imagePath);
                    var instanceSummary = new OracleInstanceSummary
                    {
                        Name = instance.ServiceName.Replace(OracleServicePrefix, String.Empty),
                        IsRunning = instance.Status == ServiceControllerStatus.Running,
                        Version = versions
                    };

                    var vssWriterServiceName = String.Format(CultureInfo.InvariantCulture, "{0}{1}", OracleVssWriterPrefix, instanceSummary.Name);
                    //Gets the vssWriter service
                    var vssWriterService =
                        ServiceController.GetServices()
                            .FirstOrDefault(x => String.Equals(x.ServiceName, vssWriterServiceName, StringComparison.OrdinalIgnoreCase));

                    // Instances without a matching VSS writer service are not added to the result
                    // at all.
                    if (vssWriterService != null)
                    {
                        instanceSummary.IsVssWriterServiceRunning = vssWriterService.Status == ServiceControllerStatus.Running;

                        //Gets the volume associated to the HomeDirectory
                        var installVolume = _metadataPathHelper.GetVolumeNameByFileName(oracleHomePath, InstallPathType, PathType);
                        instanceSummary.InstallVolume = installVolume;

                        summaryInfo.Add(instanceSummary);
                    }
                }
            }

            return summaryInfo;
        }

        /// <summary>
        /// Returns the executable's file version as major.minor.build.private, for example
        /// 11.2.0.1. If the path is blank or does not name an existing file, it returns an empty
        /// string.
        /// </summary>
        private static String GetOracleInstanceVersion(String imagePath)
        {
            var versions = String.Empty;

            if (!String.IsNullOrWhiteSpace(imagePath))
            {
                if (File.Exists(imagePath))
                {
                    var versionInfo = FileVersionInfo.GetVersionInfo(imagePath);
                    versions = String.Format(CultureInfo.InvariantCulture,
                        "{0}.{1}.{2}.{3}",
                        versionInfo.FileMajorPart,
                        versionInfo.FileMinorPart,
                        versionInfo.FileBuildPart,
                        versionInfo.FilePrivatePart);
                }
            }

            return versions;
        }
    }
}
