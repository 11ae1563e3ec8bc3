/*
 * Implements the VDDK API by forwarding every call to a separate VM proxy process over an HTTP
 * client instead of calling the library in this process. The process is started lazily under a
 * lock, the client is rebuilt for the port of each new process, and handles returned by the
 * process as 64-bit numbers are wrapped in IntPtr-based handle objects whose close callbacks call
 * the process again. All calls pass through Query, which waits while a restart is in progress and
 * classifies failures. Timeouts, corrupted state or a lost process lead to a restart or start and
 * one retry; the error is then reduced to a VDDK exception or wrapped in a proxy failure
 * exception.
 */
namespace Replay.Common.Implementation.Virtualization.VddkApi
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Runtime.ExceptionServices;
    using System.Security.Cryptography.X509Certificates;
    using System.Threading;

    using Microsoft.Http;

    using Replay.Common.Client;
    using Replay.Common.Contracts.Export;
    using Replay.Common.Contracts.Resilience;
    using Replay.Common.Contracts.Utilities;
    using Replay.Common.Contracts.Utilities.ProcessRunner;
    using Replay.Common.Contracts.Utilities.StatusWriter;
    using Replay.Common.Contracts.Virtualization.VddkApi;
    using Replay.Common.Implementation.Virtualization.Configuring;
    using Replay.Common.VddkApi.Contracts;
    using Replay.Common.VddkApi.Contracts.Exceptions;
    using Replay.Common.VddkApi.Contracts.NativeTypes;
    using Replay.Common.VddkApi.Implementation;
    using Replay.ServiceHost.Contracts.Certificates;
    using Replay.ServiceHost.Contracts.Configuration;
    using Replay.Logging;
    using Replay.ServiceHost.Implementation.Configuration;
    using WCFClientBase;
    using ConnectParameters = Replay.Common.VddkApi.Contracts.NativeTypes.ConnectParameters;
    using CreateParameters = Replay.Common.VddkApi.Contracts.NativeTypes.CreateParameters;
    using OpenFlags = Replay.Common.VddkApi.Contracts.NativeTypes.OpenFlags;

    // Holds one proxy process at a time; every public operation except Exit and Dispose reaches it
    // through Query, so restarting and retrying work the same way for all of them.
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "ok")]
#pragma warning disable CA1724
    public sealed class VddkApiProxy : IVddkApi, IDisposable, IVMProxyProcessDescriptor
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        private static ILogger _vddkLogger = LoggerFactory.Instance.GetLogger("vddkApi");

        private const string ContentType = "application/x-octet-stream";

        /// <summary>
        /// Serializes restart actions requested by failing calls, so concurrent failures do not
        /// start several processes at once.
        /// </summary>
        private readonly object _serviceStartGate = new object();
        /// <summary>
        /// Starts signalled, so calls pass straight through until a restart clears it; Query waits
        /// on it before every call.
        /// </summary>
        private readonly ManualResetEventSlim _serviceReady = new ManualResetEventSlim(true);

        private readonly ICommonClientFactory _commonClientFactory;
        private readonly IProcessRunnerFactory _processRunnerFactory;
        private readonly IStatusWriterFactory _statusWriterFactory;
        /// <summary>
        /// The certificate service is only asked for the client certificate when a streaming
        /// request is first built.
        /// </summary>
        private readonly Lazy<X509Certificate> _clientCertificate;
        private readonly VMwareProxyServiceConfiguration _serviceConfiguration;

        /// <summary>
        /// Guards _currentProcess, _commonClient and _serviceStartTime, which a start or stop
        /// always changes together.
        /// </summary>
        private readonly object _startLock;
        private readonly CancellationToken _jobOrShutdownCancellationToken;

        private IVMProxyProcess _currentProcess = null;
        /// <summary>
        /// Set each time a process has started; restart requests stamped earlier than this are
        /// ignored as already handled.
        /// </summary>
        private DateTime _serviceStartTime;

        /// <summary>
        /// Replaced on every start, because each process may listen on a different port.
        /// </summary>
        private ICommonClient _commonClient;

        public VddkApiProxy(
            IConfigurationService config,
            ICertificateService certificateService,
            ICommonClientFactory commonClientFactory,
            IProcessRunnerFactory processRunnerFactory,
            IStatusWriterFactory statusWriterFactory,
            CancellationToken jobOrShutdownCancellationToken)
        {
            // Proxy settings come from the "VMProxy" section, with a default configuration object
            // when it is absent.
            _serviceConfiguration = config.ReadSingleSettingOrDefault(
                "VMProxy",
                () => new VMwareProxyServiceConfiguration());
            _commonClientFactory = commonClientFactory;
            _processRunnerFactory = processRunnerFactory;
            _statusWriterFactory = statusWriterFactory;
            _jobOrShutdownCancellationToken = jobOrShutdownCancellationToken;
            _startLock = new object();
            _clientCertificate = new Lazy<X509Certificate>(certificateService.GetClientCertificate);
        }

        /// <summary>
        /// Gets or sets the process that the VM proxy service should run.
        /// </summary>
        public VMProxyProcessDescription ProxyProcessDescription { get; set; }

        /// <summary>
        /// Read at call time, so lambdas created earlier, such as handle close callbacks, use the
        /// client of the latest process.
        /// </summary>
        private IVddkApiManagementCommonClient VddkApiClient
        {
            get { return _commonClient.VddkApiManagement; }
        }

        public void Exit()
        {
            StopVMwareProxyProcess();
        }

        /// <summary>
        /// The proxy process loads and configures the library itself when it starts, and logs its
        /// messages there, so initializing here only starts the process.
        /// </summary>
        public void InitEx(Action<string> logInfo, Action<string> logWarning, Action<string> logPanic, string libDir, string configFile)
        {
            StartVMwareProxyProcess();
        }

        public IVddkConnection Connect(ConnectParameters connectParameters)
        {
            // Connecting makes sure a process is running, since later calls on the returned
            // connection go to that process.
            StartVMwareProxyProcess();

            var managementParameters = new Contracts.Virtualization.VddkApi.ConnectParameters(connectParameters);

            // The process returns the connection handle as a number, which is wrapped in an IntPtr
            // only to identify the connection in later calls.
            var handle = Query(() => VddkApiClient.Connect(managementParameters));

            // Disconnect and cleanup are deferred to callbacks that also go through Query, so they
            // get the same restart and retry handling; shouldLog is sent as its string form.
            return new VddkConnection(
                connectParameters,
                new IntPtr(handle),
                this,
                false,
                ptr => Query(() => VddkApiClient.Disconnect(ptr.ToString())),
                shouldLog => Query(() => VddkApiClient.Cleanup(shouldLog.ToString(), managementParameters)));
        }

        public IVddkConnection ConnectEx(
            ConnectParameters connectParameters,
            bool readOnly = false,
            string snapshotRef = null,
            string transportModes = null)
        {
            _vddkLogger.Debug(
                "Connect with explicitly passed parameters. Server: {0}, read only: {1}, transport mode: {2}",
                connectParameters.ServerName,
                readOnly,
                transportModes ?? "(null)");

            StartVMwareProxyProcess();

            // The read-only flag is sent as an invariant-culture string, "True" or "False".
            var handle = Query(() => VddkApiClient.ConnectEx(
                readOnly.ToString(CultureInfo.InvariantCulture),
                snapshotRef,
                transportModes,
                new Contracts.Virtualization.VddkApi.ConnectParameters(connectParameters)));

            var managementParameters = new Contracts.Virtualization.VddkApi.ConnectParameters(connectParameters);

            return new VddkConnection(
                connectParameters,
                new IntPtr(handle),
                this,
                true,
                ptr => Query(() => VddkApiClient.Disconnect(ptr.ToString())),
                shouldLog => Query(() => VddkApiClient.Cleanup(shouldLog.ToString(), managementParameters)));
        }

        public void Create(
            IVddkConnection connection,
            string path,
            CreateParameters createParameters,
            Func<object, int, bool> progressCallback,
            object progressCallbackState)
        {
            // The connection is identified inside the create parameters by its raw handle
            // converted to a 64-bit value.
            Query(() => VddkApiClient.Create(
                path,
                new Contracts.Virtualization.VddkApi.CreateParameters(createParameters, ((VddkConnection) connection).RawHandle.ToInt64())));
        }

        public void CreateChild(
            IVddkDiskHandle diskHandle,
            string childPath,
            DiskType diskType,
            Func<object, int, bool> progressCallback,
            object progressCallbackState)
        {
            Query(() => VddkApiClient.CreateChild(
                ((VddkDiskHandle) diskHandle).RawHandle.ToInt64(),
                childPath,
                diskType));
        }

        public void Attach(IVddkDiskHandle parentDiskHandle, IVddkDiskHandle childDiskHandle)
        {
            Query(() => VddkApiClient.Attach(
                ((VddkDiskHandle) parentDiskHandle).RawHandle.ToInt64(),
                ((VddkDiskHandle) childDiskHandle).RawHandle.ToInt64()));
        }

        public IVddkDiskHandle Open(IVddkConnection connection, string path, OpenFlags openFlags)
        {
            var handle = Query(() => VddkApiClient.Open(
                new Contracts.Virtualization.VddkApi.OpenDiskParameters
                {
                    OpenFlags = openFlags,
                    Path = path,
                    Ptr = ((VddkConnection) connection).RawHandle.ToInt64()
                }));

            // Closing this disk handle later calls the process through CloseVddkDiskHandle.
            return new VddkDiskHandle(path, new IntPtr(handle), CloseVddkDiskHandle);
        }

        public bool DiskExists(IVddkConnection connection, string path)
        {
            // Some endpoints take the handle as a 64-bit number and others as its decimal string
            // from IntPtr.ToString.
            return Query(() => VddkApiClient.DiskExists(path, ((VddkConnection) connection).RawHandle.ToString()));
        }

        public void Delete(IVddkConnection connection, string path)
        {
            Query(() => VddkApiClient.Delete(path, ((VddkConnection) connection).RawHandle.ToString()));
        }

        public string[] GetMetadataKeys(IVddkDiskHandle diskHandle)
        {
            return Query(() => VddkApiClient.GetMetadataKeys(((VddkDiskHandle) diskHandle).RawHandle.ToInt64()));
        }

        public string ReadMetadata(IVddkDiskHandle diskHandle, string key)
        {
            return Query(() => VddkApiClient.ReadMetadata(((VddkDiskHandle) diskHandle).RawHandle.ToInt64(), key));
        }

        public void WriteMetadata(IVddkDiskHandle diskHandle, string key, string value)
        {
            var diskMetadata = new VddkDiskMetadata
            {
                Key = key,
                Value = value
            };

            Query(() =>
                VddkApiClient.WriteMetadata(((VddkDiskHandle)diskHandle).RawHandle.ToInt64(), diskMetadata));
        }

        public DiskInfo GetDiskInfo(IVddkDiskHandle diskHandle)
        {
            return Query(() => VddkApiClient.GetDiskInfo(((VddkDiskHandle) diskHandle).RawHandle.ToInt64()));
        }

        public void Read(IVddkDiskHandle diskHandle, ulong startSector, ulong numberOfSectors, byte[] buffer)
        {
            var data = Query(() => VddkApiClient.Read(((VddkDiskHandle) diskHandle).RawHandle.ToInt64(), startSector, numberOfSectors));
            // Copies exactly the returned byte count into the caller's buffer; Array.Copy throws
            // if the buffer is shorter, and a shorter result leaves the rest of the buffer
            // unchanged.
            Array.Copy(data, buffer, data.Length);
        }

        public void Write(IVddkDiskHandle diskHandle, ulong startSector, ulong numberOfSectors, byte[] buffer)
        {
            Query(() => VddkApiClient.Write(((VddkDiskHandle) diskHandle).RawHandle.ToInt64(), startSector, numberOfSectors, buffer));
        }

        public IVddkDiskSetHandle OpenDiskSet(IList<IVddkDiskHandle> diskHandles, bool openReadOnly)
        {
            // Raw disk handles are sent as an array in the caller's list order.
            var handle = Query(() => VddkApiClient.OpenDiskSet(
                diskHandles.Select(diskHandle => ((VddkDiskHandle) diskHandle).RawHandle.ToInt64()).ToArray(),
                openReadOnly));

            // The disk set handle closes through Query with the handle sent as a decimal string.
            return new VddkDiskSetHandle(new IntPtr(handle), ptr => Query(() => VddkApiClient.CloseDiskSet(ptr.ToString())));
        }

        /// <summary>
        /// Each volume handle asks the process for its mount point, and mounts and dismounts
        /// through it, with the same restart and single retry as every other call.
        /// </summary>
        public IVddkVolumeHandlesCollection GetVolumeHandles(IVddkDiskSetHandle diskSetHandle)
        {
            var handles = Query(() => VddkApiClient.GetVolumeHandles(((VddkDiskSetHandle) diskSetHandle).RawHandle.ToInt64()));

            // Each volume handle captures the raw handle value and only calls the process when one
            // of its operations runs.
            return new VddkVolumeHandlesCollection(handles.Select(handle => new VddkVolumeHandle(
                () => Query(() => VddkApiClient.GetVolumeMountPoint(handle)),
                readOnly => Query(() => VddkApiClient.MountVolume(handle, readOnly)),
                force => Query(() => VddkApiClient.DismountVolume(handle, force)))));
        }

        public bool TryPrepareForAccess(ConnectParameters connectParameters, string machineName)
        {
            return Query(() => VddkApiClient.TryPrepareForAccess(
                new AccessParameters(machineName, new Contracts.Virtualization.VddkApi.ConnectParameters(connectParameters))));
        }

        public void EndAccess(ConnectParameters connectParameters, string machineName)
        {
            Query(() => VddkApiClient.EndAccess(
                new AccessParameters(machineName, new Contracts.Virtualization.VddkApi.ConnectParameters(connectParameters))));
        }

        public void Cleanup(ConnectParameters connectParameters)
        {
            // Cleanup from this entry point always requests logging by sending bool.TrueString.
            Query(() => VddkApiClient.Cleanup(bool.TrueString, new Contracts.Virtualization.VddkApi.ConnectParameters(connectParameters)));
        }

        public string GetTransportMode(IVddkDiskHandle diskHandle)
        {
            return Query(() => VddkApiClient.GetTransportMode(((VddkDiskHandle) diskHandle).RawHandle.ToString()));
        }

        public bool HandleExists(IntPtr handle)
        {
            return Query(() => VddkApiClient.HandleExists(handle.ToString()));
        }

        public string CloneDiskFromLocalToRemote(
            string remoteTargetPath,
            string localSourcePath,
            ConnectParameters connectParameters,
            CreateParameters createParameters,
            string transport)
        {
            // Starts the process first, like Connect, because a clone may be the first call made
            // on this proxy.
            StartVMwareProxyProcess();

            return Query(() => VddkApiClient.CloneDiskFromLocalToRemote(
                new CloneDiskFromLocalToRemoteRequest(
                    remoteTargetPath,
                    localSourcePath,
                    connectParameters,
                    createParameters,
                    transport)));
        }

        public CloneDiskResponse GetCloneDiskProgress(string id)
        {
            var result = Query(() => VddkApiClient.GetCloneDiskProgress(id));

            // Copies the process reply field by field into the contract's CloneDiskResponse type.
            return new CloneDiskResponse
            {
                Progress = result.Progress,
                ErrorMessage = result.ErrorMessage,
                IsCancelled = result.IsCancelled
            };
        }

        public void CancelCloneDisk(string id)
        {
            Query(() => VddkApiClient.CancelCloneDisk(id));
        }

        public void Dispose()
        {
            _serviceReady.Dispose();

            Exit();
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Checks only the inner exception: a VDDK failure raised by the library inside the process
        /// is unwrapped and returned as is, and anything else, including exceptions with no inner
        /// exception, is wrapped in a proxy failure exception.
        /// </summary>
        private static Exception CorrectException(Exception ex)
        {
            if (ex.InnerException is VddkApiOperationFailedException || ex.InnerException is VddkApiException)
            {
                return ex.InnerException;
            }

            // do not expose any implementation specific details (non Vddk) or infrastructure exceptions (e.g. InvalidResponseException) to the user here
            return new VddkApiProxyFailedException(VirtualizationLocalization.VddkApiProxyFailedMessage, ex);
        }

        /// <summary>
        /// Idempotent start: with no forced restart and a live process this returns without
        /// changes, so every entry point can call it freely.
        /// </summary>
        private void StartVMwareProxyProcess(bool forceRestart = false)
        {
            lock (_startLock)
            {
                // A forced restart or a process that has died is disposed first, which leaves
                // _currentProcess null so the code below starts a new one.
                if (forceRestart || (_currentProcess != null && !_currentProcess.IsAlive))
                {
                    CloseAllVmProxyProcesses();
                }

                if (_currentProcess != null)
                {
                    return;
                }

                // The exit callback reads VddkApiClient when it runs, so it reaches the client
                // that is current at that moment.
                var process = new VMProxyProcess(
                    _processRunnerFactory,
                    _statusWriterFactory,
                    _serviceConfiguration,
                    ProxyProcessDescription,
                    () => VddkApiClient.ExitApplication(),
                    _jobOrShutdownCancellationToken);

                try
                {
                    process.Run();
                }
                catch
                {
                    // On a failed start the new process is disposed and the error rethrown;
                    // _currentProcess stays null, so the next call tries to start again.
                    process.Dispose();
                    throw;
                }

                // The start time is recorded only after Run succeeds, which is what lets
                // ExecuteVddkApiServiceAction skip requests made before this start.
                _serviceStartTime = DateTime.Now;

                _currentProcess = process;

                // The client is created after _currentProcess is set because GetServiceAddress
                // reads the port of the current process.
                _commonClient = _commonClientFactory.Create(GetServiceAddress());
                _commonClient.TimeoutSettings.ConnectionTimeout = _serviceConfiguration.ConnectionTimeout;
                _commonClient.TimeoutSettings.ReadWriteTimeout = _serviceConfiguration.ReadWriteTimeout;
            }
        }
        /// <summary>
        /// Builds the endpoint from the current process's port and the configured host address; it
        /// must not run while _currentProcess is null.
        /// </summary>
        private Uri GetServiceAddress()
        {
            return VMwareProxyServiceConfiguration.GetServiceAddress(
                _currentProcess.Port,
                _serviceConfiguration.HostAddress);
        }

        private void CloseAllVmProxyProcesses()
        {
            // Safe to call when no process exists; _commonClient is left as it is and replaced on
            // the next start.
            if (_currentProcess != null)
            {
                _currentProcess.Dispose();
                _currentProcess = null;
            }
        }

        private void StopVMwareProxyProcess()
        {
            // Takes the same lock as starting, so a stop cannot interleave with a start.
            lock (_startLock)
            {
                CloseAllVmProxyProcesses();
            }
        }

        /// <summary>
        /// Runs a restart action for a failing call at most once per failure wave: requests are
        /// serialized by the gate and compared with the last start time.
        /// </summary>
        private void ExecuteVddkApiServiceAction(VmwareProxyServiceAction serviceAction, DateTime requestTime)
        {
            lock (_serviceStartGate)
            {
                // If thread A restarts the process while thread B, which failed at nearly the same
                // time, waits at the gate, B's request time is earlier than the new start time and
                // B's request is skipped.
                if (requestTime > _serviceStartTime)
                {
                    try
                    {
                        // Clearing the event makes new calls in Query wait until this action has
                        // finished.
                        _serviceReady.Reset();

                        switch (serviceAction)
                        {
                            // Query never sends NoAction, so this case does nothing.
                            case VmwareProxyServiceAction.NoAction:
                                break;
                            case VmwareProxyServiceAction.StartIfDown:
                                StartVMwareProxyProcess();
                                break;
                            case VmwareProxyServiceAction.KillAndRestart:
                                StartVMwareProxyProcess(forceRestart: true);
                                break;
                            case VmwareProxyServiceAction.Kill:
                                StopVMwareProxyProcess();
                                break;
                        }
                    }
                    finally
                    {
                        // Set in finally so that a failed start still releases the waiting
                        // callers, who then see the error on their own retry.
                        _serviceReady.Set();
                    }
                }
            }
        }

        /// <summary>
        /// The attribute lets the catch below receive AccessViolationException on runtimes that
        /// would otherwise not deliver it to managed handlers.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private T Query<T>(Func<T> query, bool shouldRetry = true)
        {
            // Allows at most two attempts: the first call and one retry after a service action.
            var isRetryAttempt = false;
            while (true)
            {
                try
                {
                    // Blocks while a restart runs, so the query is not sent to a process that is
                    // being replaced.
                    _serviceReady.Wait();
                    return query();
                }
                catch (Exception ex)
                {
                    if (ex is AccessViolationException)
                    {
                        // Only the message is kept; the replacement type is what
                        // DetermineServiceActionByError recognizes as corrupted state.
                        ex = new VddkApiProcessCorruptedStateException(ex.Message);
                    }

                    var action = DetermineServiceActionByError(ex);
                    if (action != VmwareProxyServiceAction.NoAction)
                    {
                        // The service action runs even when no retry follows, so a failing retry
                        // or a call with shouldRetry false still restarts the process before the
                        // error is thrown.
                        ExecuteVddkApiServiceAction(action, DateTime.Now);

                        // For example, a timeout on the first attempt restarts the process and
                        // retries; if the retry times out too, the process is restarted again and
                        // the error is thrown.
                        if (shouldRetry && !isRetryAttempt)
                        {
                            isRetryAttempt = true;
                            continue;
                        }
                    }

                    // Errors that need no service action, or that persist after the retry, reach
                    // the caller in the form chosen by CorrectException.
                    throw CorrectException(ex);
                }
            }
        }

        /// <summary>
        /// Adapter for calls with no result; the dummy 0 lets them share the retry logic of the
        /// generic Query.
        /// </summary>
        private void Query(Action query, bool shouldRetry = true)
        {
            Query(() =>
            {
                query();
                return 0;
            }, shouldRetry);
        }

        /// <summary>
        /// The checks run in order: hangs, corrupted state and HTTP stage failures kill and restart
        /// the process, while a missing or unreachable process only starts one if none is alive.
        /// </summary>
        private static VmwareProxyServiceAction DetermineServiceActionByError(Exception queryError)
        {
            if (queryError is ServiceMethodCallTimedOutException || queryError is TimeoutException)
            {
                _logger.Warn("Detected hang of Vddk Api proxy service. Restarting it now.");
                return VmwareProxyServiceAction.KillAndRestart;
            }

            if (queryError is VddkApiProcessCorruptedStateException
                || queryError.InnerException is VddkApiProcessCorruptedStateException)
            {
                _logger.Warn("Detected corrupted state of Vddk Api proxy service. Restarting it now.");
                return VmwareProxyServiceAction.KillAndRestart;
            }

            if (queryError is HttpStageProcessingException)
            {
                _logger.Warn("Looks like Vddk Api proxy service was killed by hand");
                return VmwareProxyServiceAction.KillAndRestart;
            }

            // A ClientServerErrorException that carries a VddkApiOperationFailedException is a
            // library failure reported by a working process, so it gets NoAction and
            // CorrectException unwraps it.
            if (queryError is InvalidResponseException || (queryError is ClientServerErrorException && !(queryError.InnerException is VddkApiOperationFailedException)))
            {
                _logger.WarnException(queryError, "Looks like Vddk Api proxy service is not running. Starting it now.");
                return VmwareProxyServiceAction.StartIfDown;
            }

            return VmwareProxyServiceAction.NoAction;
        }

        private void CloseVddkDiskHandle(IntPtr diskHandle)
        {
            // The disk handle callback; the close request travels through Query like every other
            // call.
            Query(() => VddkApiClient.Close(diskHandle.ToString()));
        }

        [SuppressMessage("Microsoft.Reliability", "CA2000:Dispose objects before losing scope",
            Justification = "It is disposed by client code")]
        private HttpClient SetupStreamingRequest(bool sendContent = true)
        {
            // Builds a client for one streaming request, using the lazily loaded client
            // certificate, pre-authentication and no write buffering, so a large body is not held
            // in memory.
            var client = new HttpClient
            {
                TransportSettings =
                {
                    PreAuthenticate = true,
                    AllowWriteStreamBuffering = false,
                    ClientCertificates = {_clientCertificate.Value}
                }
            };

            if (sendContent)
            {
                // Chunked transfer is only enabled when a body will be sent, because a stream of
                // unknown length cannot declare its size in advance.
                client.TransportSettings.SendChunked = true;
            }

            // Uses the same connection and read/write timeouts as the management client.
            client.TransportSettings.ConnectionTimeout = _serviceConfiguration.ConnectionTimeout;
            client.TransportSettings.ReadWriteTimeout = _serviceConfiguration.ReadWriteTimeout;

            return client;
        }

        private static HttpResponseMessage SendWithClient(
            HttpClient client,
            Uri uri,
            Stream data,
            HttpMethod method)
        {
            HttpResponseMessage response;
            if (data != null)
            {
                // The request body is produced by copying the caller's stream into the request
                // stream; the content is disposed once Send returns.
                using (var content = HttpContent.Create(stream => data.CopyTo(stream), ContentType))
                {
                    response = client.Send(method, uri, content);
                }
            }
            else
            {
                response = client.Send(method, uri);
            }

            // The response is returned without being disposed, so the caller owns it together with
            // the client.
            return response;
        }
    }
#pragma warning restore CA1724
}
