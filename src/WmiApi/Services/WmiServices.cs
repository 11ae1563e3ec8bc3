namespace Replay.Common.Implementation.WmiApi.Services
{
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Management;
    using System.Threading;
    using System.Threading.Tasks;
    using Contracts;
    using Contracts.Utilities;
    using Contracts.WmiApi;
    using Contracts.WmiApi.Services;
    using FileTransferring;
    using Logging;
    using NetworkAccess;
    using Replay.Localization.Base.Contracts;
    using Utilities.CollectionAlgorithms;

    /// <summary>
    /// Class that provide access to Wmi API functionality.
    /// </summary>
    public class WmiServices : IWmiServices
    {
        /// <summary>
        /// Max of process attempts.
        /// </summary>
        private const uint MaxProcesAttempt = 5;

        /// <summary>
        /// The service call retry timout.
        /// </summary>
        private static readonly TimeSpan ServiceCallRetryTimout = new TimeSpan(0, 10, 0);

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Instance of WMI API.
        /// </summary>
        private readonly IWmi _wmi;

        /// <summary>
        /// A time to wait for process termination.
        /// </summary>
        private readonly TimeSpan _waitProcessTime = new TimeSpan(0, 0, 5);

        /// <summary>
        /// Initialize a new instance of the <see cref="WmiServices"/> class.
        /// </summary>
        /// <param name="wmi">Instance of WMI API.</param>
        public WmiServices(IWmi wmi)
        {
            _wmi = wmi;
        }

        #region Implementation of IWmiServices

        /// <summary>
        /// Deletes the service.
        /// </summary>
        /// <param name="serviceName">Name of the service.</param>
        /// <param name="withRetries">Send request until the operation is completed with timeout or completed.</param>
        public void DeleteService(string serviceName, bool withRetries = false)
        {
            ExecuteService(() => ExecuteServiceInternal(serviceName, "Delete"), withRetries);
        }

        /// <summary>
        /// Starts the service.
        /// </summary>
        /// <param name="serviceName">Name of the service.</param>
        /// <param name="withRetries">Send request until the operation is completed with timeout or completed.</param>
        public void StartService(string serviceName, bool withRetries = false)
        {
            ExecuteService(() => ExecuteServiceInternal(serviceName, "StartService"), withRetries);
        }

        /// <summary>
        /// Stops the service.
        /// </summary>
        /// <param name="serviceName">Name of the service.</param>
        /// <param name="withRetries">Send request until the operation is completed with timeout or completed.</param>
        public void StopService(string serviceName, bool withRetries = false)
        {
            ExecuteService(() => ExecuteServiceInternal(serviceName, "StopService"), withRetries);
        }

        /// <summary>
        /// Restarts the service.
        /// </summary>
        /// <param name="serviceName">Name of the service.</param>
        /// <param name="withRetries">Send request until the operation is completed with timeout or completed.</param>
        public void RestartService(string serviceName, bool withRetries = false)
        {
            // A failure to stop is logged and ignored, so the start is still attempted. If the
            // service is not started, or GetServiceInfo returns null, the stop is skipped.
            try
            {
                ServiceInfo serviceInfo = GetServiceInfo(serviceName);
                if (serviceInfo != null && serviceInfo.Started)
                {
                    StopService(serviceName, withRetries);

                    DateTime stopRequested = DateTime.UtcNow;
                    while (DateTime.UtcNow - stopRequested < ServiceCallRetryTimout)
                    {
                        ServiceInfo currentInfo = GetServiceInfo(serviceName);
                        if (currentInfo == null || currentInfo.State == State.Stopped || (currentInfo.State == State.Unknown && !currentInfo.Started))
                        {
                            break;
                        }

                        Thread.Sleep(_waitProcessTime);
                    }
                }
            }
            catch (WmiException exception)
            {
                _logger.WarnException(exception, "Failed to stop service '{0}'", serviceName);
            }

            // StartService throws if starting fails. A service that could not be stopped may also
            // make this call fail.
            StartService(serviceName, withRetries);
        }

        /// <summary>
        /// Creates the service.
        /// </summary>
        /// <param name="serviceName">Name of the service.</param>
        /// <param name="displayName">Display name of the service.</param>
        /// <param name="pathName">Fully qualified path to the service binary file. If the path contains a space, it must be quoted so that it is correctly interpreted.</param>
        /// <param name="withRetries">Send request until the operation is completed with timeout or completed.</param>
        public void CreateService(string serviceName, string displayName, string pathName, bool withRetries = false)
        {
            ExecuteService(() => CreateServiceInternal(serviceName, displayName, pathName), withRetries);
        }

        /// <summary>
        /// Determines whether the service exist.
        /// </summary>
        /// <param name="serviceName">Name of the service.</param>
        /// <returns><c>true</c> if the service exist; otherwise, <c>false</c>.</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Should be ignored any exceptions")]
        public bool IsServiceExist(string serviceName)
        {
            try
            {
                // The object path quotes the name in single quotes, so it goes through
                // EscapeWqlValue first. For example, a name like a'b becomes a\'b.
                using (ManagementObject service = _wmi.GetManagementObject(string.Format(CultureInfo.InvariantCulture, "{0}.{1}='{2}'", "Win32_Service", "Name", EscapeWqlValue(serviceName))))
                {
                    // Get forces WMI to load the object. Only this call shows whether the service
                    // really exists.
                    service.Get();
                    return true;
                }
            }
            catch (Exception ex)
            {
                ManagementException managementException = ex as ManagementException;

                // The not found error is expected when the service is absent:
                // Message: {System.Management.ManagementException (0x80041002): The object or item referred to could not be found.
                // Source: System.Management
                // ErrorCode: 5
                // StackTrace:    at System.Management.ManagementObject.Initialize(Boolean getObject)
                // ErrorInformation: null
                // Type: System.Management.ManagementException}
                // Source: {System.Management}
                if (managementException == null || (managementException.ErrorCode != ManagementStatus.NotFound))
                {
                    _logger.TraceException(ex, "Failed to get service '{0}'", serviceName);
                }
            }

            return false;
        }

        /// <summary>
        /// Gets the service information.
        /// </summary>
        /// <param name="serviceName">Name of the service.</param>
        /// <returns>An instance of service information.</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "To wrap any exception to one type.")]
        public ServiceInfo GetServiceInfo(string serviceName)
        {
            string query = string.Format(CultureInfo.InvariantCulture, "SELECT * FROM {0} WHERE {1}='{2}'", "Win32_Service", "Name", EscapeWqlValue(serviceName));

            // Names are unique, so at most one row is expected. No match gives null.
            return _wmi.ExecuteQuery(query, GetServiceInfoInner, true).FirstOrDefault();
        }

        /// <summary>
        /// Gets the service informations.
        /// </summary>
        /// <param name="serviceNames">Names of the services.</param>
        /// <returns>The collection of service information instances.</returns>
        public IEnumerable<ServiceInfo> GetServiceInfos(IEnumerable<string> serviceNames)
        {
            // One Name='x' condition is built per name, joined with OR. For example, ["a","b"]
            // gives Name='a' OR Name='b'. An empty list leaves WHERE with nothing after it.
            string whereValue = string.Join(" OR ", serviceNames.Select(serviceName => string.Format(CultureInfo.InvariantCulture, "{0}='{1}'", "Name", EscapeWqlValue(serviceName))));
            string query = string.Format(CultureInfo.InvariantCulture, "SELECT * FROM {0} WHERE {1}", "Win32_Service", whereValue);

            return _wmi.ExecuteQuery(query, GetServiceInfoInner, true);
        }

        /// <summary>
        /// Creates the process.
        /// </summary>
        /// <param name="commandLine">Command to create process.</param>
        /// <param name="currentDirectory">Current directory.</param>
        /// <returns>Process id if process was successfully created; otherwise exception is thrown.</returns>
        public uint CreateProcess(string commandLine, string currentDirectory = null)
        {
            return CreateProcess(commandLine, new string[0], currentDirectory);
        }

        /// <summary>
        /// Creates the process.
        /// </summary>
        /// <param name="commandLine">Command to create process.</param>
        /// <param name="dataToNotLog">Passwords and other sensitive data that shouldn't be in log.</param>
        /// <param name="currentDirectory">Current directory.</param>
        /// <returns>Process id if process was successfully created; otherwise exception is thrown.</returns>
        public uint CreateProcess(string commandLine, string[] dataToNotLog, string currentDirectory = null)
        {
            // the process doesn't start without to replace \ to \\.
            string normalizedCurrentDirectory = string.IsNullOrWhiteSpace(currentDirectory) ? null : currentDirectory.Replace("\\", "\\\\");
            // The parameters are CommandLine, CurrentDirectory, ProcessStartupInformation and an
            // output slot. Index 3 is filled with the new ProcessId by the invoke.
            object[] creationParameters = { commandLine, normalizedCurrentDirectory, null, null };

            uint invocationResult = (uint)_wmi.Invoke("Win32_Process", "Create", creationParameters);
            // A nonzero return throws WmiException before the output slot is read, so index 3 is
            // only read after a successful create.
            CheckCreateProcessResult(invocationResult);

            uint outputResult = Convert.ToUInt32(creationParameters[3], CultureInfo.InvariantCulture);

            // Every sensitive string is replaced in order before logging. The id that is returned
            // is not affected.
            string messageToWrite = dataToNotLog.Aggregate(commandLine, (current, singleDataEntry) => current.Replace(singleDataEntry, "<confidential data>"));

            _logger.Debug("Process with command line '{0}' was created with id '{1}'.", messageToWrite, outputResult);

            return outputResult;
        }

        /// <summary>
        /// Terminates the process by PID.
        /// </summary>
        /// <param name="processId">Unique id of process.</param>
        public void TerminateProcess(uint processId)
        {
            // The numeric id is placed in quotes. WMI accepts a quoted literal for the integer
            // ProcessId.
            string query = string.Format(CultureInfo.InvariantCulture, "SELECT * FROM {0} WHERE {1}='{2}'", "Win32_Process", "ProcessId", processId);
            using (ManagementObject process = _wmi.ExecuteQuery(query, true).FirstOrDefault())
            {
                if (process != null)
                {
                    using (ManagementBaseObject inputParameters = _wmi.GetMethodParameters(process, "Terminate"))
                    {
                        // Terminate is called with Reason 0, which becomes the exit code of the
                        // ended process. If no process matches the id, nothing happens.
                        _wmi.FillInvocationParameters(inputParameters, new Dictionary<string, object> { { "Reason", 0 } });
                        _wmi.InvokeObject(process, "Terminate", inputParameters);
                    }
                }
            }
        }

        /// <summary>
        /// Gets the process identifier by process executable path.
        /// </summary>
        /// <param name="processExePath">The process executable path.</param>
        /// <returns>PID of the process, or 0 if it is not found.</returns>
        public uint GetProcessForPath(string processExePath)
        {
            string processName = Path.GetFileName(processExePath);
            string query = string.Format(CultureInfo.InvariantCulture, "SELECT * FROM {0} WHERE {1}='{2}'", "Win32_Process", "Name", EscapeWqlValue(processName));

            // The query matches by file name only. The full ExecutablePath is then compared
            // without regard to case, so a same-named executable in another folder is skipped.
            // ExecutablePath can be null for processes that cannot be inspected.
            using (ManagementObject process = _wmi.ExecuteQuery(query, true).FirstOrDefault(x => string.Compare(x.GetSafeValueOrDefault<string>("ExecutablePath"), processExePath, StringComparison.OrdinalIgnoreCase) == 0))
            {
                // The property is cast straight to uint, which matches the WMI type of ProcessId.
                return process != null ? (uint)process["ProcessId"] : 0;
            }
        }

        /// <summary>
        /// Creates the folder.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <param name="folderName">Name of the folder.</param>
        /// <returns>PID of process if create folder process runs successfully; otherwise - exception is thrown.</returns>
        public uint CreateFolder(string path, string folderName)
        {
            // The returned id is for the cmd process, not a result. Creation may still be running
            // or have failed when this method returns.
            string command = string.Format(CultureInfo.InvariantCulture, @"cmd.exe /c md ""{0}""", Path.Combine(path, folderName));

            return CreateProcess(command);
        }

        /// <summary>
        /// Removes the folder.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <param name="folderName">Name of the folder.</param>
        /// <param name="withFiles">Removing folder with inner files and folders.</param>
        /// <param name="withShares">Removing shares from folder to delete.</param>
        /// <returns>PID of process if remove folder process runs successfully; otherwise - exception is thrown.</returns>
        public uint RemoveFolder(string path, string folderName, bool withFiles, bool withShares = false)
        {
            string sourcePath = Path.Combine(path, folderName);

            // The share is removed first and waited for, because rd would otherwise race with the
            // share still pointing at the folder. Its outcome is not checked.
            if (withShares)
            {
                string deleteShareCommand = string.Format(CultureInfo.InvariantCulture, @"cmd.exe /c net share ""{0}"" /delete /y", sourcePath);
                uint deleteProcessId = CreateProcess(deleteShareCommand);

                // The error of share deletion shouldn't stop the main operation, so no need to check the status explicitly.
                WaitProcess(deleteProcessId, CancellationToken.None);
            }

            string command = string.Format(
                CultureInfo.InvariantCulture,
                @"cmd.exe /c rd ""{0}"" {1}",
                sourcePath,
                withFiles ? "/s /q" : string.Empty);

            return CreateProcess(command);
        }

        /// <summary>
        /// Gets the process information.
        /// </summary>
        /// <param name="processId">Unique id of process.</param>
        /// <returns>Instance of process information.</returns>
        public ProcessInfo GetProcessInfo(uint processId)
        {
            string query = string.Format(CultureInfo.InvariantCulture, "SELECT * FROM {0} WHERE {1}='{2}'", "Win32_Process", "ProcessId", processId);

            return GetProcessInfoInner(query);
        }

        /// <summary>
        /// Gets the process informations.
        /// </summary>
        /// <param name="processNames">The process names.</param>
        /// <returns>The collection of process information instances.</returns>
        public IEnumerable<ProcessInfo> GetProcessInfos(IEnumerable<string> processNames)
        {
            string whereValue = string.Join(" OR ", processNames.Select(processName => string.Format(CultureInfo.InvariantCulture, "{0}='{1}'", "Name", EscapeWqlValue(processName))));
            string query = string.Format(CultureInfo.InvariantCulture, "SELECT * FROM {0} WHERE {1}", "Win32_Process", whereValue);

            return _wmi.ExecuteQuery(query, GetProcessInfoInternal, true);
        }

        /// <summary>
        /// Gets the process information.
        /// </summary>
        /// <param name="processName">Name of the process.</param>
        /// <returns>
        /// Instance of process information.
        /// </returns>
        public ProcessInfo GetProcessInfo(string processName)
        {
            string query = string.Format(CultureInfo.InvariantCulture, "SELECT * FROM {0} WHERE {1}='{2}'", "Win32_Process", "Name", EscapeWqlValue(processName));

            return GetProcessInfoInner(query);
        }

        /// <summary>
        /// Waits for the specified process to finish.
        /// </summary>
        /// <param name="processId">The process id.</param>
        /// <param name="cancellationToken">Token that is used to cancel wait operation.</param>
        public bool WaitProcess(uint processId, CancellationToken cancellationToken)
        {
            // At most MaxProcesAttempt (5) polls are made, spaced _waitProcessTime (5 seconds)
            // apart. That gives up after about 25 seconds and returns false.
            int num = 0;
            while (num++ < MaxProcesAttempt)
            {
                cancellationToken.ThrowIfCancellationRequested();

                ProcessInfo processInfo = GetProcessInfo(processId);
                // A process that is no longer found counts as exited, including when the id never
                // existed.
                if (processInfo == null)
                {
                    return true;
                }

                cancellationToken.ThrowIfCancellationRequested();
                Thread.Sleep(_waitProcessTime);
            }

            return false;
        }

        /// <summary>
        /// Copies the file to temporary location.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        /// <param name="shareName">Name of the share.</param>
        /// <param name="hostName">Name of the host.</param>
        /// <param name="userName">Name of the user.</param>
        /// <param name="password">The password.</param>
        /// <returns>The name of copied file.</returns>
        public string CopyFileToTempLocation(string filePath, string shareName, string hostName, string userName, string password)
        {
            // This builds \\host\share. For example, host "srv" and share "tmp" give \\srv\tmp.
            string path = string.Format(CultureInfo.InvariantCulture, "\\\\{0}\\{1}", hostName, shareName);

            INetworkShareMapper networkShareMapper = new NetworkShareMapper(new NetworkDriveHelper());
            // Unmapping and then authenticating refreshes the credentials for the share. Any
            // failure here is swallowed, so a later copy error is the only sign of it.
            TryAuthenticateNetworkPath(networkShareMapper, path, userName, password);

            var fileName = Path.GetFileName(filePath) ?? string.Empty;
            string newFileLocation = Path.Combine(path, fileName);

            // The 3 is passed to BlockCopyFile, and the target file of the same name is written
            // under the share root.
            filePath.BlockCopyFile(newFileLocation, 3);

            return fileName;
        }

        /// <summary>
        /// Creates the process and wait unit it exited.
        /// </summary>
        /// <param name="commandLine">The command line.</param>
        /// <param name="dataToNotLog">Passwords and other sensitive data that shouldn't be in log.</param>
        /// <param name="cancellationToken">Token that is used to cancel wait operation.</param>
        /// <param name="startFolder">Current directory.</param>
        /// <returns>The exit code.</returns>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Soon")]
        public int CreateProcessAndWaitForExit(string commandLine, string[] dataToNotLog, CancellationToken cancellationToken, string startFolder = null)
        {
            const string EventQuery = "SELECT * FROM Win32_ProcessStopTrace";

            var processCreationLock = new object();

            // The stop-trace watcher is created before the process is started. Otherwise a process
            // that exits quickly could stop before the subscription exists, and its exit event
            // would never arrive.
            using (var processStoppedEventWatcher = new ManagementEventWatcher(_wmi.Scope, new WqlEventQuery(EventQuery)))
            {
                using (var events = new BlockingCollection<ManagementBaseObject>())
                {
                    using (var cancellationTokenSource = new CancellationTokenSource())
                    {
                        uint processId = 0;
                        // The exit code stays 0 unless the matching stop event sets it.
                        int exitCode = 0;
                        var processExitedEvent = new ManualResetEvent(false);

                        // The receiver pulls events from the watcher and forwards them into the
                        // blocking collection. WaitForNextEvent blocks, so after cancellation or
                        // CompleteAdding this loop only sees the change once the next stop event
                        // of any process arrives.
                        Task receiverTask = Task.Factory.StartNew(
                            () =>
                                {
                                    // ReSharper disable once AccessToDisposedClosure
                                    while (!events.IsAddingCompleted && !cancellationTokenSource.Token.IsCancellationRequested)
                                    {
                                        ManagementBaseObject eventInstance = processStoppedEventWatcher.WaitForNextEvent();
                                        try
                                        {
                                            // ReSharper disable once AccessToDisposedClosure
                                            events.Add(eventInstance);
                                        }
                                        catch (InvalidOperationException)
                                        {
                                            // ignore in case if race condition when blocking collection marked as CompleteAdding before events are added.
                                            if (eventInstance != null)
                                            {
                                                eventInstance.Dispose();
                                            }
                                        }
                                    }
                                });

                        // The consumer takes every stop event on the machine and keeps only the
                        // one whose ProcessID matches the created process. It then reads
                        // ExitStatus as the exit code and closes the collection so both loops can
                        // finish.
                        var eventProcessing = Task.Factory.StartNew(() =>
                        {
                            try
                            {
                                // ReSharper disable once AccessToDisposedClosure
                                foreach (ManagementBaseObject baseEvent in events.GetConsumingEnumerable())
                                {
                                    // Local lock is necessary since this event also can be raised when another process started to create.
                                    // In this case exit event can be raised before ProcessId is looked up from process start.
                                    lock (processCreationLock)
                                    {
                                        if (baseEvent != null && (uint)baseEvent["ProcessID"] == processId)
                                        {
                                            exitCode = unchecked((int)Convert.ToUInt32(baseEvent["ExitStatus"].ToString(), CultureInfo.InvariantCulture));
                                            _logger.Debug("Process {0} finished. Exit code: {1}.", processId, exitCode);

                                            // Calling CompleteAdding here ends
                                            // GetConsumingEnumerable once the remaining items are
                                            // drained. It also makes the receiver's next Add
                                            // throw, which ends that loop.
                                            events.CompleteAdding();
                                            processExitedEvent.Set();
                                        }
                                    }
                                }
                            }
                            catch (InvalidOperationException)
                            {
                                // CompleteAdding was called in last process.
                            }
                        });

                        // The process is created under the same lock the event consumer takes, so
                        // an exit event that arrives before processId is assigned cannot be
                        // compared against the old value of 0 and then lost.
                        lock (processCreationLock)
                        {
                            processId = CreateProcess(commandLine, dataToNotLog, startFolder);
                        }

                        // Stops and joins both tasks before the collection is disposed. Events
                        // that were added but never consumed still hold WMI resources, so each
                        // one is disposed explicitly.
                        void StopWatching()
                        {
                            cancellationTokenSource.Cancel();
                            events.CompleteAdding();
                            Task.WaitAll(eventProcessing, receiverTask);
                            events.ForEach(x => x.Dispose());
                        }

                        // Up to five polls that find the process gone are allowed before giving
                        // up, each after a wait of _waitProcessTime without an exit event. With
                        // the 5 second wait that is at least 25 seconds after the process
                        // disappears. Polls that find it still running do not count, so a
                        // long-running process is waited on without limit.
                        int retryCount = 5;
                        while (!processExitedEvent.WaitOne(_waitProcessTime) && retryCount > 0)
                        {
                            if (cancellationToken.IsCancellationRequested)
                            {
                                StopWatching();
                                cancellationToken.ThrowIfCancellationRequested();
                            }

                            if (!IsProcessRunning(processId))
                            {
                                retryCount--;
                            }
                        }

                        // When retryCount reaches zero, the process is gone but no matching stop
                        // event was seen. Both tasks are stopped and joined before the collection
                        // is disposed, and leftover events are disposed before the
                        // TimeoutException is thrown.
                        if (retryCount == 0)
                        {
                            _logger.Error("Didn't get exit status for process {0}, though it's not running.", processId);

                            StopWatching();
                            throw new TimeoutException();
                        }

                        // This is the normal path. The consumer has already called CompleteAdding.
                        // Waiting on the receiver still depends on one more stop event arriving,
                        // because its WaitForNextEvent call blocks.
                        Task.WaitAll(eventProcessing, receiverTask);
                        events.ForEach(x => x.Dispose());

                        return exitCode;
                    }
                }
            }
        }

        /// <summary>
        /// Creates the process and wait unit it exited.
        /// </summary>
        /// <param name="commandLine">The command line.</param>
        /// <param name="cancellationToken">Token that is used to cancel wait operation.</param>
        /// <param name="startFolder">Current directory.</param>
        /// <returns>The exit code.</returns>
        public int CreateProcessAndWaitForExit(string commandLine, CancellationToken cancellationToken, string startFolder = null)
        {
            return CreateProcessAndWaitForExit(commandLine, new string[0], cancellationToken, startFolder);
        }

        #endregion

        /// <summary>
        /// Gets the service information.
        /// </summary>
        /// <param name="managementObject">The management object.</param>
        /// <returns>An instance of service information.</returns>
        private static ServiceInfo GetServiceInfoInner(ManagementBaseObject managementObject)
        {
            var result = new ServiceInfo();
            result.Name = managementObject.GetSafeValueOrDefault<string>("Name");

            result.ProcessId = managementObject.GetSafeValueOrDefault<uint>("ProcessId");

            // WMI may return PathName quoted when it contains spaces, so the outer quotes are
            // stripped.
            result.PathName = managementObject.GetSafeValueOrDefault<string>("PathName").Trim('"');
            result.Description = managementObject.GetSafeValueOrDefault<string>("Description");
            result.DisplayName = managementObject.GetSafeValueOrDefault<string>("DisplayName");
            result.Started = managementObject.GetSafeValueOrDefault<bool>("Started");
            result.StartName = managementObject.GetSafeValueOrDefault<string>("StartName");
            result.State = typeof(State).GetEnumName<State>(managementObject.GetSafeValueOrDefault<string>("State"));
            // Enum.Parse throws if WMI returns a StartMode value that has no matching name.
            result.StartMode = (StartMode)Enum.Parse(typeof(StartMode), managementObject.GetSafeValueOrDefault<string>("StartMode"));

            return result;
        }

        /// <summary>
        /// Gets the process information.
        /// </summary>
        /// <param name="managementObject">The management object.</param>
        /// <returns>Instance of process information.</returns>
        private static ProcessInfo GetProcessInfoInternal(ManagementBaseObject managementObject)
        {
            return new ProcessInfo
            {
               Name = managementObject.GetSafeValueOrDefault<string>("Name"),
               ProcessId = managementObject.GetSafeValueOrDefault<uint>("ProcessId"),
               CommandLine = managementObject.GetSafeValueOrDefault<string>("CommandLine")
            };
        }

        private bool IsProcessRunning(uint processId)
        {
            string query = string.Format(CultureInfo.InvariantCulture, "SELECT * FROM {0} WHERE {1}='{2}'", "Win32_Process", "ProcessId", processId);
            using (ManagementObject process = _wmi.ExecuteQuery(query, true).FirstOrDefault())
            {
                return process != null;
            }
        }

        /// <summary>
        /// Tries the authenticate network path.
        /// </summary>
        /// <param name="networkShareMapper">Instance of network share mapper.</param>
        /// <param name="path">The path to map.</param>
        /// <param name="userName">User's login.</param>
        /// <param name="password">User's password.</param>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "I need all.")]
        private static void TryAuthenticateNetworkPath(INetworkShareMapper networkShareMapper, string path, string userName, string password)
        {
            try
            {
                networkShareMapper.UnmapNetworkPath(path);
                networkShareMapper.AuthenticateNetworkPath(path, userName, password);
            }
            catch (Exception)
            {
                // Ignore
            }
        }

        /// <summary>
        /// Gets the process information.
        /// </summary>
        /// <param name="query">The query WQL.</param>
        /// <returns>Instance of process information.</returns>
        private ProcessInfo GetProcessInfoInner(string query)
        {
            return _wmi.ExecuteQuery(query, item => new ProcessInfo
            {
                Name = item.GetSafeValueOrDefault<string>("Name"),
                ProcessId = item.GetSafeValueOrDefault<uint>("ProcessId"),
                CommandLine = item.GetSafeValueOrDefault<string>("CommandLine")
            }, true).FirstOrDefault();
        }

        /// <summary>
        /// Executes the service.
        /// </summary>
        /// <param name="serviceAction">The service action.</param>
        /// <param name="withRetries">Send request until the operation is completed with timeout or completed.</param>
        private static void ExecuteService(Action serviceAction, bool withRetries)
        {
            // The retry window is measured from the first attempt, using UTC so that local clock
            // changes do not affect it.
            DateTime processStarted = DateTime.UtcNow;
            while (true)
            {
                try
                {
                    serviceAction();
                    break;
                }
                catch (WmiException exception)
                {
                    _logger.WarnException(exception, "Unable to perform the service operation via WMI.");
                    // Only result code 11 is retried, and only when withRetries is set and less
                    // than ServiceCallRetryTimout (10 minutes) has passed. Every other WMI failure
                    // is rethrown at once.
                    if (exception.ResultCode == 11)
                    {
                        if (withRetries == false || DateTime.UtcNow - processStarted > ServiceCallRetryTimout)
                        {
                            throw;
                        }
                    }
                    else
                    {
                        throw;
                    }
                }

                // There is a fixed 5 second pause between retries. Over the 10 minute window that
                // allows about 120 attempts.
                Thread.Sleep(5000);
            }
        }

        /// <summary>
        /// Creates the service via WMI.
        /// </summary>
        /// <param name="serviceName">The service name.</param>
        /// <param name="displayName">The display name.</param>
        /// <param name="pathName">The path name.</param>
        private void CreateServiceInternal(string serviceName, string displayName, string pathName)
        {
            _logger.Debug("Try to create service with parameters: name='{0}', display name='{1}', path='{2}'", serviceName, displayName, pathName);

            IDictionary<string, object> parameters = new Dictionary<string, object>
            {
                { "Name", serviceName },
                { "DisplayName", displayName },
                { "PathName", pathName },
                { "StartMode", StartMode.Manual.ToString() }
            };

            uint result = (uint)_wmi.Invoke("Win32_Service", "Create", parameters);
            CheckServiceResult(result);

            _logger.Debug("Service successfully created: name='{0}'", serviceName);
        }

        /// <summary>
        /// Executes the service command via WMI.
        /// </summary>
        /// <param name="serviceName">The service name.</param>
        /// <param name="serviceCommand">The service command.</param>
        private void ExecuteServiceInternal(string serviceName, string serviceCommand)
        {
            _logger.Debug("Try to execute service command: name='{0}', command='{1}'", serviceName, serviceCommand);

            string path = string.Format(CultureInfo.InvariantCulture, "{0}.{1}='{2}'", "Win32_Service", "Name", EscapeWqlValue(serviceName));
            uint result = (uint)_wmi.InvokeObject(path, serviceCommand);
            CheckServiceResult(result);

            _logger.Debug("Operation '{0}' completed successfully: name='{1}'", serviceCommand, serviceName);
        }

        /// <summary>
        /// Checks the create process result.
        /// </summary>
        /// <param name="result">The result.</param>
        private static void CheckCreateProcessResult(uint result)
        {
            if (result == 0)
            {
                return;
            }

            string message;
            // The cast to int lets known codes map to the localized enum text. Unknown codes fall
            // back to a generic message that includes the number.
            if (Enum.IsDefined(typeof(CreateProcessStatus), (int)result))
            {
                var operationResult = (CreateProcessStatus)(int)result;
                message = operationResult.ToLocalizedString();
                _logger.Error(message);
            }
            else
            {
                message = SafeFormatter.Format(WmiApiLocalization.Culture, WmiApiLocalization.UnknownCreateProcessSpecifiedError, result);
                _logger.Error(WmiApiLocalization.UnknownCreateProcessSpecifiedError, result);
            }

            throw new WmiException(message);
        }

        /// <summary>
        /// Checks the service result.
        /// </summary>
        /// <param name="result">The result.</param>
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Maintainability", "CA1502:AvoidExcessiveComplexity", Justification = "It's ok.")]
        private static void CheckServiceResult(uint result)
        {
            if (result == 0)
            {
                return;
            }

            string message;
            if (Enum.IsDefined(typeof(ServiceOperationResult), (int)result))
            {
                var operationResult = (ServiceOperationResult)(int)result;
                message = operationResult.ToLocalizedString();
                _logger.Error(message);
            }
            else
            {
                message = SafeFormatter.Format(WmiApiLocalization.Culture, WmiApiLocalization.OperationResultUnknownServiceDeletionError, result);
                _logger.Error(WmiApiLocalization.OperationResultUnknownServiceDeletionError, result);
            }

            // The numeric result is kept on the exception because ExecuteService decides on
            // retries from ResultCode.
            throw new WmiException(message, result);
        }

        /// <summary>
        /// Escapes a value to be placed inside a quoted WQL string literal.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>The escaped value.</returns>
        private static string EscapeWqlValue(string value)
        {
            // Backslashes are escaped before quotes. Otherwise the backslash that is added for a
            // quote would itself get doubled. For example, a\'b becomes a\\\'b. A null value stays
            // null.
            return value == null ? null : value.Replace("\\", "\\\\").Replace("'", "\\'");
        }
    }
}
