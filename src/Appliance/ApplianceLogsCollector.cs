/*
 * Gathers diagnostic material from the local machine into one working folder, packs that folder
 * into a timestamped zip beside it, then deletes the folder. CollectApplianceLogs is the only
 * entry point: it clears any leftover working folder under destinationPath, then runs eleven
 * collection steps in a fixed order, each writing into its own subfolder that
 * CreateTargetLogFolder makes on demand. Every step goes through RunWithErrorLogging, which logs
 * and rethrows, so the first step that throws stops the run before the zip is made. Sources are
 * the registry, running processes and services, files under the system drive root, Windows event
 * logs, WMI, and the injected client, which both exports controller logs and writes its own report
 * files.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.ServiceProcess;
using Microsoft.Win32;
using Replay.Common.Contracts.Appliance;
using Replay.Common.Contracts.WmiApi;
using Replay.Logging;

namespace Replay.Common.Implementation.Appliance
{
    /// <summary>
    /// Allows to collect Appliance logs for troubleshooting purposes
    /// </summary>
    public sealed class ApplianceLogsCollector : IApplianceLogsCollector
    {
        /// <summary>
        /// The path of registry entries
        /// </summary>
        private const string RegistryTargetPath = "Registry";

        /// <summary>
        /// The log file which stores all the registry information
        /// </summary>
        private const string RegistryTargetFile = "PV_registry.log";

        /// <summary>
        /// The registry key which stores Appliance settings
        /// </summary>
        private const string RegistrySourceKey = @"SOFTWARE\AppRecovery\Appliance";

        /// <summary>
        /// The folder which stores the list of currently running processes and services in the system
        /// </summary>
        private const string ServicesTargetPath = "ProcsNSvcs";

        /// <summary>
        /// The file name which contains the log information about processes and services
        /// </summary>
        private const string ServicesTargetFile = "ProcsNSvsc.log";

        /// <summary>
        /// Torritix system log source file name
        /// </summary>
        private const string TorritixSystemSourceFile = "torritix.sdr";

        /// <summary>
        /// Torritix system log target path
        /// </summary>
        private const string TorritixSystemTargetPath = "Recover";

        /// <summary>
        /// Torritix system log target file name
        /// </summary>
        private const string TorritixSystemTargetFile = "dellsdr.log";

        /// <summary>
        /// The part of the Core log file names
        /// </summary>
        private const string CoreLogFileNameMask = "AppRecovery";

        /// <summary>
        /// The path to Core logs
        /// </summary>
        private const string RapidRecoveryLogSourcePath = @"ProgramData\AppRecovery\Logs";

        /// <summary>
        /// The Core log target path
        /// </summary>
        private const string RapidRecoveryLogTargetPath = "RapidRecovery";

        /// <summary>
        /// The part of the path of the directory for the applications with logs
        /// </summary>
        private const string ApplianceApplicationsSourcePath = @"Program Files\AppRecovery";

        /// <summary>
        /// The target path for the appliance application logs
        /// </summary>
        private const string ApplianceApplicationsTargetPath = "Appliance";

        /// <summary>
        /// VDS provider logs source path
        /// </summary>
        private const string VdsProviderSourcePath = @"Program Files\Torritix\MRprovider\provider";

        /// <summary>
        /// VDS provider logs target path
        /// </summary>
        private const string VdsProviderTargetPath = "VDS";

        /// <summary>
        /// The BMR source path
        /// </summary>
        private const string BmrSourcePath = @"BMR\log";

        /// <summary>
        /// The path for BMR logs on the Appliance
        /// </summary>
        private const string BmrTargetPath = "BMR";

        /// <summary>
        /// Ends with a backslash so an event log name can be appended directly, e.g. System gives
        /// ...\EventLog\System.
        /// </summary>
        private const string EventLogsRegistrySourceKey = @"SYSTEM\CurrentControlSet\Services\EventLog\";

        private const string SystemEventsTargetPath = "EventLogs";

        private const string PercTargetPath = "PERC";

        private const string PercSourcePath = "Windows";

        private const string OpenManageTargetPath = "OMSA";

        private const string InstalledProgransTargetPath = "Programs";

        private const string InstalledProgramsTargetFile = "Programs.txt";

        /// <summary>
        /// Top-level folder names under the system drive root that CollectBmrLogs searches; each
        /// gets a matching output subfolder even when nothing is found there.
        /// </summary>
        private readonly string[] _bmrDirectories = { "Torritix", "Torritix_OEM" };

        /// <summary>
        /// Model names that CollectBmrLogs tests against ServerModelName by substring; each one
        /// contained in it adds a per-model log folder to search.
        /// </summary>
        private readonly string[] _appliancePlatforms = { "DL1000", "DL1300", "DL4000", "DL4300" };

        /// <summary>
        /// Source of the WMI client, used only to list installed products.
        /// </summary>
        private readonly IWmiFactory _wmiFactory;

        /// <summary>
        /// Used by the controller log step for discovery and export, and by the system report step
        /// to write report files.
        /// </summary>
        private readonly IOpenManageCommunicationClient _openManageCommunicationClient;

        /// <summary>
        /// The logger
        /// </summary>
        private readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Initializes a new instance of the <see cref="ApplianceLogsCollector"/> class
        /// </summary>
        /// <param name="wmiFactory">The factory of WMI clients</param>
        /// <param name="openManageCommunicationClient">The client of OMSA utilities</param>
        public ApplianceLogsCollector(IWmiFactory wmiFactory, IOpenManageCommunicationClient openManageCommunicationClient)
        {
            _wmiFactory = wmiFactory;
            _openManageCommunicationClient = openManageCommunicationClient;
        }

        /// <summary>
        /// Collects all the logs that are available for the Appliance in the Appliance-specific format
        /// </summary>
        /// <param name="destinationPath">The path where log collection results are stored</param>
        public void CollectApplianceLogs(string destinationPath)
        {
            // All output for one run goes under a folder named after the server model; the zip is
            // later written beside it, directly in destinationPath.
            var currentWorkingPath = Path.Combine(destinationPath, ApplianceModelConfiguration.ServerModelName);

            // Leftovers from an earlier run, including one that stopped on a failed step, are
            // removed so they do not end up in the new zip; if they cannot be deleted, the
            // exception ends the whole collection.
            if (Directory.Exists(currentWorkingPath))
            {
                try
                {
                    Directory.Delete(currentWorkingPath, true);
                }
                catch(Exception exception)
                {
                    _logger.ErrorException(exception, "Failed to clean up the target folder for Appliance Logs: {0}", currentWorkingPath);
                    throw;
                }
            }

            // Steps share no data and each writes to its own subfolder, so order matters only in
            // that a throw from any step skips all later steps and the zip.
            RunWithErrorLogging(() => CollectRegistry(Path.Combine(currentWorkingPath, RegistryTargetPath)), LogCollectorStep.CollectRegistry);
            RunWithErrorLogging(() => CollectServices(Path.Combine(currentWorkingPath, ServicesTargetPath)), LogCollectorStep.CollectServices);
            RunWithErrorLogging(() => CollectTorritixSystemFiles(Path.Combine(currentWorkingPath, TorritixSystemTargetPath)), LogCollectorStep.CollectTorritixSystemFiles);
            RunWithErrorLogging(() => CollectCoreLogs(Path.Combine(currentWorkingPath, RapidRecoveryLogTargetPath)), LogCollectorStep.CollectCoreLogs);
            RunWithErrorLogging(() => CollectApplianceApplicationLogs(Path.Combine(currentWorkingPath, ApplianceApplicationsTargetPath)), LogCollectorStep.CollectApplianceApplicationLogs);
            RunWithErrorLogging(() => CollectVdsProviderLogs(Path.Combine(currentWorkingPath, VdsProviderTargetPath)), LogCollectorStep.CollectVdsLogs);
            RunWithErrorLogging(() => CollectBmrLogs(Path.Combine(currentWorkingPath, BmrTargetPath)), LogCollectorStep.CollectBmrLogs);
            RunWithErrorLogging(() => CollectSystemEventLogs(Path.Combine(currentWorkingPath, SystemEventsTargetPath)), LogCollectorStep.CollectSystemEventLogs);
            RunWithErrorLogging(() => CollectPercLogs(Path.Combine(currentWorkingPath, PercTargetPath)), LogCollectorStep.CollectPercLogs);
            RunWithErrorLogging(() => CollectOpenManageLogs(Path.Combine(currentWorkingPath, OpenManageTargetPath)), LogCollectorStep.CollectPercLogs);
            RunWithErrorLogging(() => CollectInstalledPrograms(Path.Combine(currentWorkingPath, InstalledProgransTargetPath)), LogCollectorStep.CollectInstalledPrograms);

            // The name is the local time as yyyy_MM_dd-HH.mm.ss, an underscore, the model name and
            // .zip, formatted with the invariant culture so it does not vary with regional
            // settings.
            var zipFile = string.Format(CultureInfo.InvariantCulture, "{0}_{1}.zip",
                DateTime.Now.ToString("yyyy_MM_dd-HH.mm.ss", CultureInfo.InvariantCulture),
                ApplianceModelConfiguration.ServerModelName);
            try
            {
                // CreateFromDirectory throws if a file of that name already exists; the working
                // folder is deleted only after the archive has been written.
                ZipFile.CreateFromDirectory(currentWorkingPath, Path.Combine(destinationPath, zipFile));
                Directory.Delete(currentWorkingPath, true);
            }
            catch(Exception exception)
            {
                _logger.ErrorException(exception, "Failed to zip the logs and/or clean the temporary files");
                throw;
            }
        }

        /// <summary>
        /// Writes a local time line, then one line per value of the single HKLM key as name: value
        /// (Type: kind); subkeys are not visited.
        /// </summary>
        private void CollectRegistry(string targetPath)
        {
            _logger.Debug("Collecting registry. Target path: {0}, registry branch: {1}", targetPath, RegistrySourceKey);

            CreateTargetLogFolder(targetPath);

            using (var writer = new StreamWriter(Path.Combine(targetPath, RegistryTargetFile), false))
            {
                writer.WriteLine(string.Format(CultureInfo.InvariantCulture, "Current local time: {0}", DateTime.Now));

                using (var key = Registry.LocalMachine.OpenSubKey(RegistrySourceKey, false))
                {
                    // A missing key still yields a file, holding only the time line and a
                    // not-found note.
                    if (key == null)
                    {
                        writer.WriteLine(string.Format(CultureInfo.InvariantCulture, "Registry entries not found at: {0}", RegistrySourceKey));
                        return;
                    }

                    foreach (var valueName in key.GetValueNames())
                    {
                        var value = key.GetValue(valueName);
                        var type = key.GetValueKind(valueName);

                        // A null value prints as <empty>; array values such as multi-strings or
                        // binary data print as their type name, because the composite format calls
                        // the array's ToString.
                        writer.WriteLine("{0}: {1} (Type: {2})", valueName, value ?? "<empty>", type);
                    }
                }
            }
        }

        /// <summary>
        /// Writes two tab-separated tables into one file. The first lists every process from
        /// Process.GetProcesses with handle count, memory sizes in bytes, user CPU time, id and
        /// name. The second lists every service with its status, name and display name.
        /// </summary>
        private void CollectServices(string targetPath)
        {
            _logger.Debug("Collecting processes and services. Target path: {0}", targetPath);

            CreateTargetLogFolder(targetPath);

            using (var writer = new StreamWriter(Path.Combine(targetPath, ServicesTargetFile), false))
            {
                writer.WriteLine("Handles\t\t\tNPM(K)\t\t\tPM(K)\t\t\tWS(K)\t\t\tVM(K)\t\t\tCPU(s)\t\t\tId\t\t\tProcessName");
                writer.WriteLine("-------\t\t\t------\t\t\t-----\t\t\t-----\t\t\t-----\t\t\t------\t\t\t--\t\t\t-----------");

                foreach (var process in Process.GetProcesses())
                {
                    try
                    {
                        // All arguments are read before WriteLine runs, so a property that throws
                        // (for example for a process that has exited) writes no partial row; the
                        // catch writes a note in its place and the loop moves on.
                        writer.WriteLine("{0}\t\t\t{1}\t\t\t{2}\t\t\t{3}\t\t\t{4}\t\t\t{5}\t\t\t{6}\t\t\t{7}",
                            process.HandleCount,
                            process.NonpagedSystemMemorySize64,
                            process.PagedMemorySize64,
                            process.WorkingSet64,
                            process.VirtualMemorySize64,
                            process.UserProcessorTime,
                            process.Id,
                            process.ProcessName);
                    }
                    catch (Exception exception)
                    {
                        _logger.ErrorException(exception, "Failed to collect information about some process in the system");
                        writer.WriteLine();
                        writer.WriteLine("Failed to collect information about a process at this point");
                        writer.WriteLine();
                    }
                }

                writer.WriteLine();
                writer.WriteLine("Status\t\t\tName\t\t\tDisplayName");
                writer.WriteLine("------\t\t\t----\t\t\t-----------");

                // Service rows are handled the same way: a failing read is logged and replaced by
                // a note rather than ending the step.
                foreach (var service in ServiceController.GetServices())
                {
                    try
                    {
                        writer.WriteLine("{0}\t\t\t{1}\t\t\t{2}", service.Status, service.ServiceName, service.DisplayName);
                    }
                    catch (Exception exception)
                    {
                        _logger.ErrorException(exception, "Failed to collect information about some service in the system");
                        writer.WriteLine();
                        writer.WriteLine("Failed to collect information about a service at this point");
                        writer.WriteLine();
                    }
                }
            }
        }

        /// <summary>
        /// Copies one text file from the system drive root (C:\ when Windows is in C:\Windows) into
        /// the Recover subfolder under a different file name.
        /// </summary>
        private void CollectTorritixSystemFiles(string targetPath)
        {
            _logger.Debug("Collecting Torritix system file content. Target path: {0}", targetPath);

            CreateTargetLogFolder(targetPath);

            var filePath = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory), TorritixSystemSourceFile);

            // The target subfolder has already been created, so a missing source file leaves it
            // empty.
            if (!File.Exists(filePath))
            {
                return;
            }

            // The content is re-encoded as ASCII, so any non-ASCII character read from the source
            // is written as a question mark.
            using (var writer = new StreamWriter(Path.Combine(targetPath, TorritixSystemTargetFile), false, System.Text.Encoding.ASCII))
            {
                using (var reader = new StreamReader(filePath))
                {
                    writer.Write(reader.ReadToEnd());
                }
            }           
        }

        /// <summary>
        /// Copies the files directly in ProgramData\AppRecovery\Logs on the system drive whose
        /// names contain AppRecovery; subfolders are not searched and the match is case-sensitive.
        /// </summary>
        private void CollectCoreLogs(string targetPath)
        {
            _logger.Debug("Collecting Core logs. Target path: {0}", targetPath);

            CreateTargetLogFolder(targetPath);

            var path = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory), RapidRecoveryLogSourcePath);

            var directoryInfo = new DirectoryInfo(path);

            if (!directoryInfo.Exists)
            {
                return;
            }

            foreach (var logFile in directoryInfo.EnumerateFiles().Where(f => f.Name.Contains(CoreLogFileNameMask)))
            {
                File.Copy(logFile.FullName, Path.Combine(targetPath, logFile.Name), true);
            }
        }

        /// <summary>
        /// Gathers files whose extensions contain log, txt or err from the whole tree under Program
        /// Files\AppRecovery on the system drive.
        /// </summary>
        private void CollectApplianceApplicationLogs(string targetPath)
        {
            _logger.Debug("Collecting Appliance Applications logs. Target path: {0}", targetPath);

            CreateTargetLogFolder(targetPath);

            var path = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory), ApplianceApplicationsSourcePath);

            var logDirectoryInfo = new DirectoryInfo(path);

            if (!logDirectoryInfo.Exists)
            {
                return;
            }

            var logFiles = new Collection<FileInfo>(); 

            // Files are copied into one flat folder by name, so equal names from different
            // subfolders overwrite each other and the one enumerated last is kept.
            GetLogFilesRecursively(logFiles, logDirectoryInfo, new [] { "log", "txt", "err" });

            foreach (var logFile in logFiles)
            {
                File.Copy(logFile.FullName, Path.Combine(targetPath, logFile.Name), true);
            }
        }

        /// <summary>
        /// Same flat copy as the application logs, but only files whose extension contains txt,
        /// taken from the provider folder on the system drive.
        /// </summary>
        private void CollectVdsProviderLogs(string targetPath)
        {
            _logger.Debug("Collecting VDS logs. Target path: {0}", targetPath);

            CreateTargetLogFolder(targetPath);

            var path = Path.Combine(Path.GetPathRoot(Environment.SystemDirectory), VdsProviderSourcePath);

            var logDirectoryInfo = new DirectoryInfo(path);

            if (!logDirectoryInfo.Exists)
            {
                return;
            }

            var logFiles = new Collection<FileInfo>();

            GetLogFilesRecursively(logFiles, logDirectoryInfo, new[] { "txt" });

            foreach (var logFile in logFiles)
            {
                File.Copy(logFile.FullName, Path.Combine(targetPath, logFile.Name), true);
            }
        }

        /// <summary>
        /// For each folder in _bmrDirectories, copies txt files found anywhere under
        /// &lt;root&gt;\&lt;folder&gt;\BMR\log into BMR\&lt;folder&gt;. Then, for each model name
        /// contained in ServerModelName, it copies those under
        /// &lt;root&gt;\&lt;folder&gt;\&lt;model&gt;\log into BMR\&lt;folder&gt;\&lt;model&gt;.
        /// Example: with model DL4300, root C:\ and folder Torritix_OEM, the second search is
        /// C:\Torritix_OEM\DL4300\log.
        /// </summary>
        private void CollectBmrLogs(string targetPath)
        {
            _logger.Debug("Collecting BMR logs. Target path: {0}", targetPath);

            var source = Path.GetPathRoot(Environment.SystemDirectory);

            foreach (var bmrDirectory in _bmrDirectories)
            {
                CreateTargetLogFolder(Path.Combine(targetPath, bmrDirectory));

                // No existence check is needed here because GetLogFilesRecursively returns at once
                // for a missing directory, leaving the created target folder empty.
                var logDirectoryInfo = new DirectoryInfo(Path.Combine(source, bmrDirectory, BmrSourcePath));

                var logFiles = new Collection<FileInfo>();

                GetLogFilesRecursively(logFiles, logDirectoryInfo, new[] { "txt" });

                foreach (var logFile in logFiles)
                {
                    File.Copy(logFile.FullName, Path.Combine(targetPath, bmrDirectory, logFile.Name), true);
                }

                // The model name's Contains method is the predicate, so every listed platform that
                // appears as a substring gets its own folder; if none appears, this loop does
                // nothing.
                foreach (var currentAppliancePlatform in _appliancePlatforms.Where(ApplianceModelConfiguration.ServerModelName.Contains))
                {
                    CreateTargetLogFolder(Path.Combine(targetPath, bmrDirectory, currentAppliancePlatform));

                    logDirectoryInfo = new DirectoryInfo(Path.Combine(source, bmrDirectory, currentAppliancePlatform, "log"));

                    logFiles = new Collection<FileInfo>();

                    GetLogFilesRecursively(logFiles, logDirectoryInfo, new[] { "txt" });

                    foreach (var logFile in logFiles)
                    {
                        File.Copy(logFile.FullName, Path.Combine(targetPath, bmrDirectory, currentAppliancePlatform, logFile.Name), true);
                    }
                }
            }
        }

        /// <summary>
        /// Copies the backing files of a fixed set of event logs. Each log from
        /// EventLog.GetEventLogs whose name is in systemLogs is looked up under the EventLog
        /// services key, and the file at the path in its File value is copied by file name.
        /// </summary>
        private void CollectSystemEventLogs(string targetPath)
        {
            _logger.Debug("Collecting System Events. Target path: {0}", targetPath);

            CreateTargetLogFolder(targetPath);

            var systemLogs = new[]
            {
                "System",
                "Security",
                "Application",
                "HardwareEvents",
                "Internet Explorer",
                "GarneNor",
                "Auto-Provisioning Providers",
            };

            var eventLogs = EventLog.GetEventLogs();

            foreach (var eventLog in eventLogs)
            {
                // Stays null when reading Log throws, and the null check below then skips this
                // log.
                string eventLogType = null;
                try
                {
                    eventLogType = eventLog.Log;
                    // The name match is exact and case-sensitive, because Contains on the array
                    // uses default string equality.
                    if (!systemLogs.Contains(eventLogType))
                    {
                        continue;
                    }
                }
                catch (Exception)
                {
                    // ignored - we need this in order to suppress unnecessary errors
                    // the Log property sometimes does not work and if it throws
                    // the exception it does not help - we would not be able to check
                    // that logfile type and copy it from there
                }

                if (!string.IsNullOrEmpty(eventLogType))
                {
                    // Each early continue below skips one log without failing the step: no
                    // registry key, no File value, or no file at that path.
                    using (var key = Registry.LocalMachine.OpenSubKey(EventLogsRegistrySourceKey + eventLogType, false))
                    {
                        if (key == null)
                        {
                            continue;
                        }

                        var logFileName = key.GetValue("File") as string;

                        if (string.IsNullOrEmpty(logFileName))
                        {
                            continue;
                        }

                        var logFileInfo = new FileInfo(logFileName);

                        if (!logFileInfo.Exists)
                        {
                            continue;
                        }

                        try
                        {
                            // Copy errors are swallowed without logging so the remaining logs are
                            // still collected.
                            File.Copy(logFileInfo.FullName, Path.Combine(targetPath, logFileInfo.Name), true);
                        }
                        catch (Exception)
                        {
                            // ignore - sometimes the Log points to wrong location on the disk
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Produces fresh controller log exports and copies them. Matching files in the Windows
        /// folder of the system drive are deleted, the client exports a log for each controller it
        /// reports, and the files that match afterwards are copied.
        /// </summary>
        private void CollectPercLogs(string targetPath)
        {
            _logger.Debug("Collecting PERC logs. Target path: {0}", targetPath);

            CreateTargetLogFolder(targetPath);

            var storageDirectoryInfo = new DirectoryInfo(Path.Combine(Path.GetPathRoot(Environment.SystemDirectory), PercSourcePath));
            // A file matches when its name contains lsi_ and its extension contains log. Deleting
            // earlier matches first means the copy below takes only files present after the export
            // calls.
            foreach (var logFileToDelete in storageDirectoryInfo.EnumerateFiles().Where(f => f.Name.Contains("lsi_") && f.Extension.Contains("log")))
            {
                logFileToDelete.Delete();
            }

            // The client returns at least one entry; when no controller could be read, that entry
            // is a placeholder with no controller number, and an export is still requested for it.
            var omStorageControllerDetails = _openManageCommunicationClient.GetStorageControllerDetails();
            foreach(var controllerDetails in omStorageControllerDetails)
            {
                _openManageCommunicationClient.CreatePercLogForControllerBy(controllerDetails.ControllerNumber);
            }

            foreach (var logFile in storageDirectoryInfo.EnumerateFiles().Where(f => f.Name.Contains("lsi_") && f.Extension.Contains("log")))
            {
                File.Copy(logFile.FullName, Path.Combine(targetPath, logFile.Name), true);
            }
        }

        /// <summary>
        /// The folder is created first because the client writes its report files straight into
        /// targetPath and does not create it.
        /// </summary>
        private void CollectOpenManageLogs(string targetPath)
        {
            _logger.Debug("Collecting OMSA logs. Target path: {0}", targetPath);

            CreateTargetLogFolder(targetPath);

            _openManageCommunicationClient.CreateOpenManageSystemLogs(targetPath);
        }

        /// <summary>
        /// Writes five labelled lines and a blank line for each product returned by the
        /// Win32_Product WMI query; a null result leaves the created file empty.
        /// </summary>
        private void CollectInstalledPrograms(string targetPath)
        {
            _logger.Debug("Collecting installed applications. Target path: {0}", targetPath);

            CreateTargetLogFolder(targetPath);

            using (var writer = new StreamWriter(Path.Combine(targetPath, InstalledProgramsTargetFile), false))
            {
                var executedQueried = _wmiFactory.Create().ExecuteQuery("SELECT * FROM Win32_Product", true);

                if (executedQueried != null)
                {
                    foreach (ManagementObject item in executedQueried)
                    {
                        writer.WriteLine("IdentifyingNumber\t: {0}", item["IdentifyingNumber"]);
                        writer.WriteLine("Name\t\t\t: {0}", item["Name"]);
                        writer.WriteLine("Vendor\t\t\t: {0}", item["Vendor"]);
                        writer.WriteLine("Version\t\t\t: {0}", item["Version"]);
                        writer.WriteLine("Caption\t\t\t: {0}", item["Caption"]);
                        writer.WriteLine();
                    }
                }
            }
        }

        /// <summary>
        /// Wraps one step so its failure is logged with the step name; throw; rethrows the same
        /// exception with its stack intact, and CollectApplianceLogs lets it end the run.
        /// </summary>
        private void RunWithErrorLogging(Action logCollectionAction, LogCollectorStep step)
        {
            try
            {
                logCollectionAction();
            }
            catch (Exception exception)
            {
                _logger.ErrorException(exception, "Failed to execute Appliance log collection action: {0}", step);
                throw;
            }
        }

        /// <summary>
        /// Null or empty paths and existing folders are left alone. Directory.CreateDirectory also
        /// makes any missing parent folders, which the steps rely on because the working folder
        /// itself was deleted at the start of the run.
        /// </summary>
        private void CreateTargetLogFolder(string path)
        {
            if (string.IsNullOrEmpty(path) || Directory.Exists(path))
            {
                return;
            }

            try
            {
                Directory.CreateDirectory(path);
            }
            catch(Exception exception)
            {
                _logger.ErrorException(exception, "Failed to create a directory: {0}", path);
                throw;
            }
        }

        /// <summary>
        /// Adds to collected every file under directory, at any depth, whose extension contains one
        /// of the given strings; a missing directory adds nothing.
        /// </summary>
        private static void GetLogFilesRecursively(ICollection<FileInfo> collected, DirectoryInfo directory, string[] extensions)
        {
            if (!directory.Exists)
            {
                return;
            }

            // Matching is a substring test on the extension including its dot: .log and .logx both
            // contain log, and .errors contains err. The test is case-sensitive, so txt does not
            // match .TXT.
            foreach (var logFile in directory.EnumerateFiles().Where(f => extensions.Any(f.Extension.Contains)))
            {
                collected.Add(logFile);
            }

            // Recursion goes depth-first through subfolders; an enumeration exception from a
            // subfolder propagates and ends the calling step.
            foreach (var childDirectory in directory.EnumerateDirectories())
            {
                GetLogFilesRecursively(collected, childDirectory, extensions);
            }
        }
    }
}
