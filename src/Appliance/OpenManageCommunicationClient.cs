/*
 * Runs the report and config command-line tools of a systems management suite located through the
 * registry, and turns their output into controller details or log files. Every public method first
 * resolves the installation folder with GetOmsaInstallationPath, which tries three registry keys
 * in order and returns an empty string when none holds an install path; the method then returns
 * quietly or with an Unknown result. GetStorageControllerDetails parses the XML storage controller
 * report, CreatePercLogForControllerBy asks the config tool to export one controller's log, and
 * CreateOpenManageSystemLogs saves four system reports as text files. Tools are launched through
 * two helpers that wait for the process to exit and return its exit code, or -1 when it could not
 * be run.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;
using Microsoft.Win32;
using Replay.Common.Contracts.Appliance;
using Replay.Logging;

namespace Replay.Common.Implementation.Appliance
{
    /// <summary>
    /// Holds no state besides the logger, so the registry lookup and the tool launches are repeated
    /// on every call.
    /// </summary>
    public sealed class OpenManageCommunicationClient : IOpenManageCommunicationClient
    {
        /// <summary>
        /// The argument of the OMSA command to get alert log
        /// </summary>
        private const string OmsaAlertLogArguments = "alertlog";

        /// <summary>
        /// The argument of the OMSA command to get command log
        /// </summary>
        private const string OmsaCmdLogArguments = "cmdlog";

        /// <summary>
        /// The argument of the OMSA command to get esm log
        /// </summary>
        private const string OmsaEsmLogArgumetns = "esmlog";

        /// <summary>
        /// The argument of the OMSA command to get post log
        /// </summary>
        private const string OmsaPostLogArguments = "postlog";

        /// <summary>
        /// The template for the OMSA config command arguments
        /// </summary>
        private const string OmsaConfigArgumentsTemplate = @"storage controller action=exportlog controller={0}";

        /// <summary>
        /// The OMSA config executable path template related to the OMSA installation path
        /// </summary>
        private const string OmsaConfigPathTemplate = @"oma\bin\omconfig.exe";

        /// <summary>
        /// The arguments which are used with OMSA report
        /// </summary>
        private const string OmsaStorageReportArguments = "storage controller -fmt xml";

        /// <summary>
        /// The OMSA report executable path
        /// </summary>
        private const string OmsaStorageReportPathTemplate = @"oma\bin\omreport.exe";

        /// <summary>
        /// The 32-bit OMSA key in the registry
        /// </summary>
        private const string Omsa32BitRegistryKey = @"SOFTWARE\Wow6432Node\Torritix Computer Corporation\OpenManage\Applications\SystemsManagement";

        /// <summary>
        /// The 64-bit OMSA key in the registry
        /// </summary>
        private const string Omsa64BitRegistryKey = @"SOFTWARE\Torritix Computer Corporation\OpenManage\Applications\SystemsManagement";

        /// <summary>
        /// The OMSA registry key for old OMSA versions (e.g. 6.5)
        /// </summary>
        private const string OmsaOldRegistryKey = @"SOFTWARE\Wow6432Node\Torritix Computer Corporation\Torritix OMSA";

        /// <summary>
        /// The name of the OMSA installation path value in the registry
        /// </summary>
        private const string InstallPathKey = "InstallPath";

        /// <summary>
        /// XPath template value
        /// </summary>
        private const string XPathTemplate = "OMA/Controllers/DCStorageObject[{0}]";

        /// <summary>
        /// Storage Object node
        /// </summary>
        private const string StorageObjectNode = "DCStorageObject";

        /// <summary>
        /// Name node
        /// </summary>
        private const string NameNode = "Name";

        /// <summary>
        /// Controller number
        /// </summary>
        private const string ControllerNumberNodeName = "ControllerNum";

        /// <summary>
        /// Object status node
        /// </summary>
        private const string ObjectStatusNode = "ObjStatus";

        /// <summary>
        /// Object tree node
        /// </summary>
        private const string TreeStatusNode = "TreeStatus";

        /// <summary>
        /// The logger
        /// </summary>
        private readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Retrieve controller statuses from OMSA
        /// </summary>
        /// <returns>The details of the storage controllers</returns>
        public OpenManageStorageControllerDetailsCollection GetStorageControllerDetails()
        {
            // An empty string here covers a missing installation, a nonzero exit code and empty
            // output alike.
            var report = GetOmsaReport();

            // Placeholder returned whenever no controller can be read; it has the name Unknown,
            // Unknown statuses and no ControllerNumber.
            var unknownDetails = new OpenManageStorageControllerDetails
            {
                Name = "Unknown",
                ObjectStatus = OpenManageStatus.Unknown,
                TreeStatus = OpenManageStatus.Unknown
            };

            if (string.IsNullOrEmpty(report))
            {
                _logger.Warn("OMSA status cannot be determined. Returning Unknown ...");
                return new OpenManageStorageControllerDetailsCollection { unknownDetails };
            }

            // With no resolver set, loading does not fetch external DTDs or entities that the
            // report refers to.
            var xmlDocument = new XmlDocument { XmlResolver = null };
            var storageControllerDetailsCollection = new OpenManageStorageControllerDetailsCollection();

            xmlDocument.LoadXml(report);

            // The count covers DCStorageObject elements anywhere in the report, while the loop
            // below fetches them by position under OMA/Controllers only.
            var controllerDetailsNodesCollection = xmlDocument.GetElementsByTagName(StorageObjectNode);

            // XPath positions start at 1, hence the 1-based inclusive loop: with two elements, the
            // queries are DCStorageObject[1] and DCStorageObject[2].
            for (var i = 1; i <= controllerDetailsNodesCollection.Count; i += 1)
            {
                OpenManageStorageControllerDetails controllerDetails = null;
                var singleControllerNode = xmlDocument.SelectSingleNode(string.Format(CultureInfo.InvariantCulture, XPathTemplate, i));

                if (singleControllerNode != null)
                {
                    // The node is copied into its own document so the tag searches below see only
                    // this controller's subtree, not the whole report.
                    using (XmlNodeReader xnodereader = new XmlNodeReader(singleControllerNode))
                    {
                        XmlDocument xdoc = new XmlDocument();
                        xdoc.Load(xnodereader);
                        var nameNodesCollection = xdoc.GetElementsByTagName(NameNode);
                        var controllerNodeNumberCollection = xdoc.GetElementsByTagName(ControllerNumberNodeName);
                        var objectStatusCollection = xdoc.GetElementsByTagName(ObjectStatusNode);
                        var treeStatusCollection = xdoc.GetElementsByTagName(TreeStatusNode);

                        // A controller is kept only when its subtree has exactly one Name element;
                        // it then takes the text of the first ControllerNum element as its number.
                        if (nameNodesCollection.Count == 1)
                        {
                            controllerDetails = new OpenManageStorageControllerDetails
                            {
                                Name = nameNodesCollection[0].InnerText,
                                ControllerNumber = controllerNodeNumberCollection[0].InnerText
                            };
                        }

                        if (controllerDetails == null)
                        {
                            continue;
                        }

                        try
                        {
                            // Exactly one ObjStatus element is parsed as an integer and cast to
                            // the status enum; zero or several elements give Unknown. The cast
                            // accepts any integer, so a value with no named member is kept as it
                            // is.
                            controllerDetails.ObjectStatus = objectStatusCollection.Count == 1
                                    ? (OpenManageStatus)Convert.ToInt32(objectStatusCollection[0].InnerText, CultureInfo.InvariantCulture)
                                    : OpenManageStatus.Unknown;
                        }
                        catch (InvalidCastException exception)
                        {
                            _logger.ErrorException(exception, "Failed to cast OMSA status for objects");
                            controllerDetails.ObjectStatus = OpenManageStatus.Unknown;
                        }

                        try
                        {
                            // TreeStatus follows the same rule, in its own try block, so a failure
                            // in one field does not affect the other.
                            controllerDetails.TreeStatus = treeStatusCollection.Count == 1
                                    ? (OpenManageStatus)Convert.ToInt32(treeStatusCollection[0].InnerText, CultureInfo.InvariantCulture)
                                    : OpenManageStatus.Unknown;
                        }
                        catch (InvalidCastException exception)
                        {
                            _logger.ErrorException(exception, "Failed to cast OMSA status for trees");
                            controllerDetails.TreeStatus = OpenManageStatus.Unknown;
                        }
                    }

                    storageControllerDetailsCollection.Add(controllerDetails);
                }
            }

            // Callers always receive at least one entry: the Unknown placeholder when nothing was
            // parsed.
            if (storageControllerDetailsCollection.Count == 0)
            {
                storageControllerDetailsCollection.Add(unknownDetails);
            }

            return storageControllerDetailsCollection;
        }

        /// <summary>
        /// Creates PERC logs
        /// </summary>
        /// <param name="number">The number of the storage controller</param>
        public void CreatePercLogForControllerBy(string number)
        {
            int omsaConfigUtilityExitCode;
            var omsaInstallationPath = GetOmsaInstallationPath();

            // With no installation there is no export and no warning here; the lookup itself has
            // already logged an error.
            if (string.IsNullOrEmpty(omsaInstallationPath))
            {
                return;
            }

            var omsaConfigExecutablePath = Path.Combine(omsaInstallationPath, OmsaConfigPathTemplate);

            // For number 0 the arguments are: storage controller action=exportlog controller=0.
            // The tool itself decides where the exported file is written.
            ExecuteOmsaConfigCommand(omsaConfigExecutablePath, string.Format(CultureInfo.InvariantCulture, OmsaConfigArgumentsTemplate, number), out omsaConfigUtilityExitCode);

            // A nonzero code, including -1 when the tool could not be started, only produces a
            // warning; nothing is thrown to the caller.
            if (omsaConfigUtilityExitCode != 0)
            {
                _logger.Warn("OMSA was not able to create controller configuration log. Exit code = {0}", omsaConfigUtilityExitCode);
            }
        }

        /// <summary>
        /// The method creates OMSA logs
        /// </summary>
        /// <param name="targetPath">The path where the logs will be saved</param>
        public void CreateOpenManageSystemLogs(string targetPath)
        {
            var omsaInstallationPath = GetOmsaInstallationPath();

            if (string.IsNullOrEmpty(omsaInstallationPath))
            {
                return;
            }

            var omsaReportExecutablePath = Path.Combine(omsaInstallationPath, OmsaStorageReportPathTemplate);

            // Each entry becomes the arguments system <name> and, on success, the file <name>.txt
            // in targetPath; for example, system alertlog writes alertlog.txt.
            var logCommands = new[]
            {
                OmsaAlertLogArguments,
                OmsaCmdLogArguments,
                OmsaEsmLogArgumetns,
                OmsaPostLogArguments
            };

            foreach (var command in logCommands)
            {
                int omsaReportUtiltyExitCode;
                string omsaReport;

                ExecuteOmsaReportCommand(omsaReportExecutablePath, "system " + command, out omsaReportUtiltyExitCode, out omsaReport);

                // A failed report is logged and skipped so the remaining reports still run;
                // successful but empty output writes no file.
                if (omsaReportUtiltyExitCode != 0)
                {
                    _logger.Warn("Failed to collect OMSA logs. Command = {0}, exit code = {1}", command, omsaReportUtiltyExitCode);
                }
                else if (!string.IsNullOrEmpty(omsaReport))
                {
                    // targetPath must already exist, because StreamWriter does not create folders;
                    // an existing file of the same name is overwritten.
                    using (var alertWriter = new StreamWriter(Path.Combine(targetPath, command + ".txt"), false))
                    {
                        alertWriter.Write(omsaReport);
                    }
                }
            }
        }

        /// <summary>
        /// Returns the XML controller report text, or an empty string for any failure, which
        /// GetStorageControllerDetails treats as an unknown status.
        /// </summary>
        private string GetOmsaReport()
        {
            int omsaReportUtiltyExitCode;
            string report;
            var omsaInstallationPath = GetOmsaInstallationPath();

            if (string.IsNullOrEmpty(omsaInstallationPath))
            {
                return string.Empty;
            }

            var omsaReportExecutablePath = Path.Combine(omsaInstallationPath, OmsaStorageReportPathTemplate);

            ExecuteOmsaReportCommand(omsaReportExecutablePath, OmsaStorageReportArguments, out omsaReportUtiltyExitCode, out report);

            if (omsaReportUtiltyExitCode == 0 && !string.IsNullOrEmpty(report))
            {
                return report;
            }

            return string.Empty;
        }
        
        private string GetOmsaInstallationPath()
        {
            // The order decides which installation wins: the Wow6432Node key first, then the
            // native key, then the key used by older releases. The first non-empty InstallPath
            // value found is returned.
            var omsaRegistryKeys = new[] { Omsa32BitRegistryKey, Omsa64BitRegistryKey, OmsaOldRegistryKey };

            foreach (var key in omsaRegistryKeys)
            {
                _logger.Trace("Trying to locate OMSA installation path in the registry node: {0}", key);

                using (var registryKey = Registry.LocalMachine.OpenSubKey(key, false))
                {
                    if (registryKey != null)
                    {
                        // A value that is not a string, or is empty, falls through to the next
                        // key.
                        var path = registryKey.GetValue(InstallPathKey) as string;

                        if (!string.IsNullOrEmpty(path))
                        {
                            _logger.Trace("Success: OMSA installation path is {0}", path);

                            return path;
                        }
                    }
                }
            }

            // This is logged at error level on every call that finds nothing, so one collection
            // run can log it several times.
            _logger.Error("OMSA is not installed on this computer");

            return string.Empty;
        }

        /// <summary>
        /// Runs the report tool from its own folder, with no window and output captured as UTF-8.
        /// Any exception, such as a missing executable, yields an empty report and exit code -1.
        /// </summary>
        private void ExecuteOmsaReportCommand(string reportExecutablePath, string arguments, out int exitCode, out string report)
        {
            try
            {
                using (var process = new Process
                {
                    StartInfo =
                    {
                        FileName = reportExecutablePath,
                        CreateNoWindow = true,
                        UseShellExecute = false,
                        RedirectStandardInput = true,
                        RedirectStandardOutput = true,
                        Arguments = arguments,
                        WorkingDirectory = Path.GetDirectoryName(reportExecutablePath),
                        StandardOutputEncoding = Encoding.UTF8
                    }
                })
                {
                    process.Start();
                    // Output is read to the end before WaitForExit, so the tool cannot stall on a
                    // full output pipe while this method waits for it to exit.
                    report = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    exitCode = process.ExitCode;
                }
            }
            catch (Exception exception)
            {
                _logger.ErrorException(exception, "Failed to get component status through OMSA");
                report = string.Empty;
                exitCode = -1;
            }
        }

        /// <summary>
        /// Runs the config tool without capturing its output and waits for it with no time limit;
        /// any exception is logged and reported as exit code -1.
        /// </summary>
        private void ExecuteOmsaConfigCommand(string configExecutablePath, string arguments, out int exitCode)
        {
            try
            {
                using (var process = new Process())
                {
                    process.StartInfo.FileName = configExecutablePath;
                    process.StartInfo.CreateNoWindow = true;
                    process.StartInfo.UseShellExecute = false;
                    process.StartInfo.Arguments = arguments;
                    process.StartInfo.WorkingDirectory = Path.GetDirectoryName(configExecutablePath);
                    process.Start();
                    process.WaitForExit();
                    exitCode = process.ExitCode;
                }
            }
            catch (Exception exception)
            {
                _logger.ErrorException(exception, "Failed to get OMSA config log");
                exitCode = -1;
            }
        }
    }
}
