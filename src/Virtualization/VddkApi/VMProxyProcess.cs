/*
 * Launches and supervises a helper proxy executable for a job. Each run copies the template
 * executable and its config to a per-job name beside the running assembly, starts the copy with a
 * fresh GUID naming a system event, waits for that event, then parses the listening port from the
 * captured output. Kill runs the exit action and waits for a graceful exit, falling back to a
 * forced kill on timeout or error. Dispose calls Kill and, when it succeeds, deletes the copied
 * files. ProcessId is the shared state: zero means nothing is running, and IsAlive and Kill skip
 * all work then.
 */
namespace Replay.Common.Implementation.Virtualization.VddkApi
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.InteropServices;
    using System.Text;
    using System.Text.RegularExpressions;
    using System.Threading;
    using System.Threading.Tasks;
    using Replay.Common.Contracts.Export;
    using Replay.Common.Contracts.Utilities.ProcessRunner;
    using Replay.Common.Contracts.Utilities.StatusWriter;
    using Replay.Common.Contracts.Virtualization.VddkApi;
    using Replay.Logging;

    /// <summary>
    /// Implements IVMProxyProcess interface
    /// </summary>
    public class VMProxyProcess : IVMProxyProcess, IDisposable
    {
        /// <summary>
        /// Cap on the stop wait Kill uses once the token is cancelled: a 90 s StopTimeout halves to
        /// 45000 ms and is cut to 30000, while 40 s halves to 20000 and stays.
        /// </summary>
        private const int MaxStopTimeoutOnShutdownInMs = 30000; // In case of shutdown we need decrease grace period for proxy process killing to make release process more managed.
        private const string ProcessExtension = ".exe";
        private const string ProcessConfigExtension = ".config";

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Directory of the running assembly; the template executable and every per-run copy live
        /// here.
        /// </summary>
        private readonly string _currentPath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

        private readonly string _proxyPath;
        private readonly string _proxyConfigPath;
        private readonly VMProxyProcessDescription _proxyProcessDescription;
        private readonly IProcessRunnerFactory _processRunnerFactory;
        private readonly IStatusWriterFactory _statusWriterFactory;
        private readonly VMwareProxyServiceConfiguration _serviceConfiguration;
        /// <summary>
        /// Serves as two limits: how many Run calls may end in a port-parse failure before giving
        /// up, and how many numbered file names GetProcessFilePath tries.
        /// </summary>
        private readonly int _retryCountProcessRun = 10;
        /// <summary>
        /// Path of the latest copy made by CreateProcessFile; Dispose and Run's port-failure branch
        /// delete that copy and then set this back to null.
        /// </summary>
        private string _createdProxyPath;
        /// <summary>
        /// Counts every Run call on this instance, retries included, and is never reset, so the
        /// retry limit spans the object's lifetime.
        /// </summary>
        private int _tryCountProcessRun;

        /// <summary>
        /// Makes concurrent Kill calls run one at a time, so the exit action and wait are not
        /// repeated on the same process at once.
        /// </summary>
        private readonly object _killLock;
        private readonly Action _exitAction;
        private readonly CancellationToken _jobOrShutdownCancellationToken;

        /// <summary>
        /// Initializes a new instance of the <see cref="VMProxyProcess"/> class
        /// </summary>
        /// <param name="processRunnerFactory">Process runner factory object</param>
        /// <param name="statusWriterFactory">Factory to create instance of status writer</param>
        /// <param name="serviceConfiguration">VMware proxy service configuration object</param>
        /// <param name="proxyProcessDescription">VMware proxy process description</param>
        /// <param name="exitAction">Action to invoke before exit. Throws exceptions.</param>
        /// <param name="jobOrShutdownCancellationToken">Cancellation token of job or shutdown of the service process</param>
        public VMProxyProcess(
            IProcessRunnerFactory processRunnerFactory,
            IStatusWriterFactory statusWriterFactory,
            VMwareProxyServiceConfiguration serviceConfiguration,
            VMProxyProcessDescription proxyProcessDescription,
            Action exitAction,
            CancellationToken jobOrShutdownCancellationToken)
        {
            _processRunnerFactory = processRunnerFactory;
            _statusWriterFactory = statusWriterFactory;
            _serviceConfiguration = serviceConfiguration;
            _exitAction = exitAction;
            _jobOrShutdownCancellationToken = jobOrShutdownCancellationToken;
            // Template executable; it is only ever copied, never started directly.
            _proxyPath = Path.Combine(_currentPath, "VMwareProxy.Service") + ProcessExtension;
            _proxyConfigPath = _proxyPath + ProcessConfigExtension;
            _proxyProcessDescription = proxyProcessDescription;
            _killLock = new object();
        }

        /// <summary>
        /// Gets a value indicating whether is alive
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "ok")]
        public bool IsAlive
        {
            get
            {
                // ProcessId 0 means never started or already stopped, so no lookup is done.
                if (ProcessId > 0)
                {
                    try
                    {
                        // GetProcessById throws when no process has this id, so reaching the
                        // return means the id is live; the handle is released immediately.
                        using (Process.GetProcessById(ProcessId))
                        {
                            return true;
                        }
                    }
                    catch (Exception)
                    {
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Gets the port
        /// </summary>
        public int Port { get; private set; }

        /// <summary>
        /// Gets the process id
        /// </summary>
        public int ProcessId { get; private set; }

        /// <summary>
        /// Gets the VMware proxy process description
        /// </summary>
        public VMProxyProcessDescription ProxyProcessDescription
        {
            get { return _proxyProcessDescription; }
        }

        /// <summary>
        /// Kills process
        /// </summary>
        /// <returns>Boolean value which indicates that a process killed</returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "ok")]
        public bool Kill()
        {
            lock (_killLock)
            {
                if (ProcessId > 0)
                {
                    try
                    {
                        using (Process process = Process.GetProcessById(ProcessId))
                        {
                            try
                            {
                                // The exit action is expected to make the proxy end by itself; if
                                // it throws, the catch below goes straight to a forced kill.
                                _exitAction.Invoke();
                                int stopTimeOutInMs = ((int)_serviceConfiguration.StopTimeout.TotalMilliseconds);
                                // After cancellation the wait is halved and capped by
                                // MaxStopTimeoutOnShutdownInMs, so shutdown is not held up by the
                                // full StopTimeout.
                                if (_jobOrShutdownCancellationToken.IsCancellationRequested)
                                {
                                    stopTimeOutInMs /= 2;
                                    stopTimeOutInMs = stopTimeOutInMs > MaxStopTimeoutOnShutdownInMs ? MaxStopTimeoutOnShutdownInMs : stopTimeOutInMs;
                                }

                                // A graceful exit within the timeout clears ProcessId and reports
                                // success without a forced kill.
                                if (process.WaitForExit(stopTimeOutInMs))
                                {
                                    _logger.Debug("Process {0} with id {1} exited successfully.", "VMProxy", ProcessId);
                                    ProcessId = 0;

                                    return true;
                                }
                            }
                            catch (Exception ex)
                            {
                                _logger.DebugException(ex, "Process {0} with id {1} exited unsuccessfully. Try to kill it.", "VMProxy", ProcessId);
                                return KillInternal(process);
                            }

                            // Timeout elapsed without exit, so the process is killed.
                            _logger.Debug("Process {0} exited unsuccessfully. Try to kill it.", "VMProxy");

                            return KillInternal(process);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Reached when GetProcessById fails, for example because the process is
                        // already gone, or when KillInternal throws; ProcessId is left unchanged
                        // and false is returned.
                        _logger.ErrorException(ex, ex.Message);
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Starts process
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "VMProxy", Justification = "ok")]
        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "VMwareProxy", Justification = "ok")]
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "ok")]
        public void Run()
        {
            // Incremented before anything can fail, so failed attempts also count toward the retry
            // limit.
            _tryCountProcessRun++;
            // A new GUID per attempt names a system-wide event; it is passed as the first
            // argument, and Run treats the event being set as the sign the proxy is ready.
            var eventName = Guid.NewGuid().ToString();
            string arguments = string.Format(CultureInfo.InvariantCulture, "{0} ", eventName);
            // Any host command-line argument containing "DEBUG" in any letter case adds /debug for
            // the child.
            if (Environment.GetCommandLineArgs().Any(x => x.ToUpperInvariant().Contains("DEBUG")))
            {
                arguments += "/debug";
            }

            // Builds the start info and copies the executable, so each Run call starts from a
            // fresh copy.
            ProcessStartInfo processStartInfo = GetProcessStartInfoFor(_proxyProcessDescription, arguments);
            StringBuilder outputBuilder = new StringBuilder();
            StringBuilder errorBuilder = new StringBuilder();
            try
            {
                // The runner is created without starting, so the named event below exists before
                // the child launches and its signal cannot be missed.
                using (IProcessRunner processRunner = _processRunnerFactory.Create(
                    processStartInfo,
                    _statusWriterFactory.Create(outputBuilder, errorBuilder),
                    startProcess: false))
                using (var eventWaitHandle = new EventWaitHandle(false, EventResetMode.ManualReset, eventName))
                {
                    processRunner.Start();
                    // On timeout the thrown exception is caught by the general catch below, which
                    // logs the error output and wraps it again.
                    if (!eventWaitHandle.WaitOne(_serviceConfiguration.StartTimeout))
                    {
                        throw new VddkApiProxyFailedException(VirtualizationLocalization.VMProxyFailedToStart);
                    }

                    // ProcessId is set before the port is parsed; the InvalidCastException branch
                    // relies on this to find and kill the process just started.
                    ProcessId = processRunner.ProcessId;
                    // Output is read only after the ready signal, so the port line should already
                    // be captured.
                    Port = GetProcessPortFromOutput(outputBuilder.ToString());
                }
            }
            catch (InvalidCastException exception) // Process started incorrectly
            {
                // Only GetProcessPortFromOutput throws this type in the try block, so this branch
                // means the process started but reported no usable port.
                _logger.ErrorException(exception, "VMware proxy process has incorrect port");
                // After a confirmed kill the copy is deleted and the path cleared, so the retry
                // can create the same file name again.
                if (this.KillInternal(Process.GetProcessById(this.ProcessId)))
                {
                    DeleteProcessFile(processStartInfo.FileName);
                    _createdProxyPath = null;
                }

                // With a fresh instance and a limit of 10: attempt 1 leaves the count at 1 and
                // retries, and so on, until attempt 10 leaves it at 10, and 10 < 10 fails, so the
                // exception is thrown.
                if (_tryCountProcessRun < _retryCountProcessRun) // Just to avoid looping.
                {
                    Run();
                }
                else
                {
                    throw new VddkApiProxyFailedException(VirtualizationLocalization.VMProxyFailedToStart, exception);
                }
            }
            catch (Exception exception)
            {
                // Reads the second builder handed to the status writer and puts it into the log
                // message along with the arguments.
                string output = errorBuilder.ToString();
                var message = string.Format(CultureInfo.InvariantCulture, "{0} process failed to execute command '{1}' output {2}", "VMProxy", arguments, output);
                _logger.DebugException(exception, message);
                throw new VddkApiProxyFailedException(VirtualizationLocalization.VMProxyFailedToStart, exception);
            }
        }

        /// <summary>
        /// Frees, releases, or resets unmanaged resources.
        /// </summary>
        public void Dispose()
        {
            // Dispose(true) stops the proxy and removes its copied files.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Kills process
        /// </summary>
        /// <param name="process">Instance of the <see cref="Process"/> class which process to kill</param>
        /// <returns>True if process was successfully killed</returns>
        private bool KillInternal(Process process)
        {
            try
            {
                // Failures to kill are ignored, for example when the process has already exited;
                // the exit wait below decides the result.
                process.Kill();
            }
            catch (Win32Exception)
            {
            }
            catch (InvalidOperationException)
            {
            }

            var killResult = false;
            // Once cancelled there is no wait: the result stays false, but ProcessId is still
            // cleared.
            if (!_jobOrShutdownCancellationToken.IsCancellationRequested)
            {
                // The wait runs on a task so it can be abandoned: Wait(token) throws if the token
                // fires meanwhile, and Kill's outer catch then logs and returns false.
                Task<bool> killProcessExitCheckTask = Task.Run(() => process.WaitForExit((int)_serviceConfiguration.StopTimeout.TotalMilliseconds));
                killProcessExitCheckTask.Wait(_jobOrShutdownCancellationToken);
                killResult = killProcessExitCheckTask.Result;
            }

            // Cleared whether or not the exit was confirmed, so later Kill and IsAlive calls treat
            // the process as gone.
            ProcessId = 0;
            _logger.Debug("Process {0} killed {1}.", "VMProxy", killResult ? "successfully" : "unsuccessfully");

            return killResult;
        }

        /// <summary>
        /// Returns process start info
        /// </summary>
        /// <param name="proxyProcessDescription">Contains information which version of VMware proxy server to use</param>
        /// <param name="arguments">Command line arguments</param>
        /// <returns>Instance of <see cref="ProcessStartInfo"/> class</returns>
        private ProcessStartInfo GetProcessStartInfoFor(VMProxyProcessDescription proxyProcessDescription, string arguments)
        {
            var filePath = GetProcessFilePath(proxyProcessDescription);
            // CreateNoWindow keeps the proxy from opening a console window.
            var startInfo = new ProcessStartInfo(filePath, arguments)
            {
                CreateNoWindow = true
            };

            return startInfo;
        }

        /// <summary>
        /// Returns a file path for creating new VMProxy process
        /// </summary>
        /// <param name="proxyProcessDescription">Contains information which version of VMware proxy server to use</param>
        /// <returns>A file path for for creating new VMProxy process</returns>
        private string GetProcessFilePath(VMProxyProcessDescription proxyProcessDescription)
        {
            // Takes the first dash-separated segment of the id's string form; an id with no dash
            // is used whole.
            string idFirstSegment = proxyProcessDescription.Id.ToString().Split('-')[0];
            var template = "{0}_{1}_{2}";
            // First choice of name is "VMProxy_<job type>_<segment>"; a null result means that
            // name is busy or the copy failed.
            string filePath = CreateProcessFile(template, "VMProxy", proxyProcessDescription.ProcessJobType, idFirstSegment);
            if (!String.IsNullOrEmpty(filePath))
            {
                return filePath;
            }

            int id = 1;
            // Fallback names add a number, "_1" through "_10" with the current limit, tried in
            // order until a copy succeeds.
            template += "_{3}";
            // This loop tries at most _retryCountProcessRun numbered names and ends early when a
            // copy succeeds.
            while (id <= _retryCountProcessRun)
            {
                filePath = CreateProcessFile(template, "VMProxy", proxyProcessDescription.ProcessJobType, idFirstSegment, id++);
                if (!String.IsNullOrEmpty(filePath))
                {
                    return filePath;
                }
            }

            // Every candidate name failed, so the proxy cannot start.
            throw new VddkApiProxyFailedException(VirtualizationLocalization.VMProxyFailedToStart);
        }

        /// <summary>
        /// Creates a new VMProxy process file
        /// </summary>
        /// <param name="template">Process name template</param>
        /// <param name="parameters">Template parameters</param>
        /// <returns>Path to new VMProxy process file</returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "ok")]
        private string CreateProcessFile(string template, params object[] parameters)
        {
            // Kept without the extension, matching the form GetProcessesByName expects.
            var processName = string.Format(CultureInfo.InvariantCulture, template, parameters);
            var filePath = Path.Combine(_currentPath, processName) + ProcessExtension;
            var configFilePath = filePath + ProcessConfigExtension;
            // A running process with this name means its executable is in use and must not be
            // replaced.
            bool isProcessExist = Process.GetProcessesByName(processName).Length != 0;
            _logger.Debug("Try to create new proxy process file: {0}", filePath);
            // An existing file that is not running is deleted first; if that fails, this name is
            // given up. When a process exists, no delete is attempted.
            if (isProcessExist || (File.Exists(filePath) && !DeleteProcessFile(filePath)))
            {
                _logger.Error("Failed to create new proxy process file: {0}\nThe same file is exist", filePath);

                return null;
            }

            try
            {
                // File.Copy without overwrite fails if the target exists, which the checks above
                // try to rule out.
                File.Copy(_proxyPath, filePath);
            }
            catch (Exception ex)
            {
                _logger.ErrorException(ex, "Failed to create new proxy process file:\nTo: {0}", filePath);

                return null;
            }

            try
            {
                // A failure here returns null, so the caller moves on to the next candidate name.
                File.Copy(_proxyConfigPath, configFilePath);
            }
            catch (Exception ex)
            {
                _logger.ErrorException(ex, "Failed to create new proxy process configuration file:\nTo: {0}", configFilePath);

                return null;
            }

            _logger.Info("New proxy process file created successfully: {0}", filePath);
            // Recorded so Dispose or Run's port-failure branch can delete this copy later.
            _createdProxyPath = filePath;

            return filePath;
        }

        /// <summary>
        /// Deletes a VMProxy process file
        /// </summary>
        /// <param name="path">A path to VMProxy process file</param>
        /// <returns>True if a VMProxy process file was deleted successfully</returns>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "ok")]
        private static bool DeleteProcessFile(string path)
        {
            // The config is deleted first; its failure is only logged, and the result depends only
            // on deleting the executable.
            var configFilePath = path + ProcessConfigExtension;
            try
            {
                _logger.Debug("Deleting proxy configuration file: {0}", configFilePath);
                // File.Delete does not throw for a missing file, so an absent copy counts as
                // deleted.
                File.Delete(configFilePath);
            }
            catch (Exception ex)
            {
                _logger.ErrorException(ex, "Failed to delete proxy configuration file: {0}", configFilePath);
            }

            try
            {
                _logger.Debug("Deleting proxy process file: {0}", path);
                File.Delete(path);
            }
            catch (Exception ex)
            {
                _logger.ErrorException(ex, "Failed to delete proxy process file: {0}", path);

                return false;
            }

            _logger.Info("The proxy process file deleted successfully: {0}", path);

            return true;
        }

        /// <summary>
        /// Gets process port from process output
        /// </summary>
        /// <param name="output">Process output</param>
        /// <returns>Process port number</returns>
        private static int GetProcessPortFromOutput(string output)
        {
            // Finds the first "Port: <digits>" in the output, e.g. "Port: 50123" gives 50123; with
            // no match the group value is empty and parsing fails.
            var regex = new Regex(@"Port: (?<portNumber>\d+)");
            var match = regex.Match(output);
            int port;
            // Digits too large for an int also fail TryParse and are treated like a missing port.
            if (!int.TryParse(match.Groups["portNumber"].Value, out port))
            {
                _logger.Error("Failed to parse port from output. {0}", output);
                // This exception type is what Run's retry branch catches.
                throw new InvalidCastException(VirtualizationLocalization.VMProxyPortNotDetermined);
            }

            return port;
        }

        /// <summary>
        /// Frees, releases, or resets unmanaged resources.
        /// </summary>
        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "ok")]
        private void Dispose(bool disposed)
        {
            if (disposed)
            {
                // Kill returns false when ProcessId is already 0, so no files are deleted then.
                if (Kill())
                {
                    DeleteProcessFile(_createdProxyPath);
                    _createdProxyPath = null;
                }
            }
        }
    }
}
