using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Microsoft.Http;
using Replay.Common.Client;
using Replay.Common.Contracts.Appliance.Virtual.StorageMetadata;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Contracts.WmiApi;
using Replay.Common.Contracts.WmiApi.Services;
using Replay.Common.Implementation.Utilities.Exceptions;
using Replay.Localization.Base.Contracts;
using Replay.Logging;
using WCFClientBase;

namespace Replay.Common.Implementation.Virtualization.HyperV.HyperVAgent
{
#pragma warning disable 1591
    [SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Takie życie")]
    public class RemoteHyperVAgent : IRemoteHyperVAgent, IDisposable
    {
        #region Fields

        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();
        private static readonly object _remoteOperationLock = new object();
        private const string RemoteLockFile = "Hyper-V-Agent.lock";
#if DEBUG
        [SuppressMessage("Microsoft.Usage", "CA1805:DoNotInitializeUnnecessarily", Justification = "Read from configuration file")]
        private const int ConnectionTimeout = 5 * 1000;
#else
        private const int ConnectionTimeout = 5 * 1000;
#endif
        private const int MaxConnectionTimeout = 3 * 60 * 1000;
        private const int PingPeriod = 5 * 60 * 1000;
        private const int RemoteCopyWaitTimeout = 15 * 60 * 1000; // Waits for another Hyper-V Agent copy to be complete
        private const uint PortDetectionStartValue = 8010;
        private const int NewPortWaitTimeout = 10 * 1000;
        private const int NewPortWaitRetryCount = 6;
        private const int MaxActiveHyperVAgents = 5; // Max number of the running Hyper-V agent (very that port is different)
        private readonly System.Timers.Timer _pingTimer;

        private readonly string _hyperVAgentExeName;
        private readonly string _hyperVAgentLocalLocation;
        private readonly string _hyperVAgentRemoteLocationOnShare;
        private readonly string _hyperVAgentRemoteLocation;
        private readonly HyperVAgentCommandLine _commandLine;
        private readonly Version _hyperVAgentVersion;
        private readonly bool _shutdownRemoteHyperVAgentOnDispose;
        private readonly IWmiServices _wmiServices;
        private readonly ICommonClientFactory _commonClientFactory;
        private readonly IHyperVRemoteLocationShareFactory _remoteLocationShareFactory;

        private readonly string _userName;
        private readonly string _password;
        private readonly string _hostName;
        private readonly string _remoteHyperVAgentUriTemplate;

        private IRemoteProcessRunner _remoteProcessRunner;
        private IHyperVRemoteLocationShare _remoteShare;
        private ICommonClient _generatedClient;
        private Guid _sessionId;
        private bool _disposed;
        #endregion

        [SuppressMessage("Microsoft.Design", "CA1054:UriParametersShouldNotBeStrings", MessageId = "15#", Justification = "This is OK")]
#pragma warning disable 1717
        [SuppressMessage("Microsoft.Usage", "CA1801:ReviewUnusedParameters", MessageId = "hyperVAgentVersion", Justification = "It's hack for DEBUG only")]
        public RemoteHyperVAgent(
            ICommonClient generatedClient,
            IRemoteProcessRunner remoteProcessRunner,
            IHyperVRemoteLocationShare remoteShare,
            IWmiServices wmiServices,
            ICommonClientFactory commonClientFactory,
            IHyperVRemoteLocationShareFactory remoteLocationShareFactory,
            string hyperVAgentExeName,
            string hyperVAgentLocalLocation,
            string hyperVAgentRemoteLocationOnShare,
            string hyperVAgentRemoteLocation,
            HyperVAgentCommandLine commandLine,
            Version hyperVAgentVersion,
            string userName,
            string password,
            string hostName,
            string remoteHyperVAgentUriTemplate,
#pragma warning restore 1717
            bool shutdownRemoteHyperVAgentOnDispose)
        {
            _generatedClient = generatedClient;
            _remoteProcessRunner = remoteProcessRunner;
            _remoteShare = remoteShare;
            _hyperVAgentExeName = hyperVAgentExeName;
            _hyperVAgentLocalLocation = hyperVAgentLocalLocation;
            _hyperVAgentRemoteLocationOnShare = hyperVAgentRemoteLocationOnShare;
            _hyperVAgentRemoteLocation = hyperVAgentRemoteLocation;
            _commandLine = commandLine;
            _wmiServices = wmiServices;
            _userName = userName;
            _password = password;
            _remoteHyperVAgentUriTemplate = remoteHyperVAgentUriTemplate;
            _hostName = hostName;
            _commonClientFactory = commonClientFactory;
            _remoteLocationShareFactory = remoteLocationShareFactory;
#if DEBUG
            _hyperVAgentVersion = new Version(1, 0, 0, 0);
#else
            _hyperVAgentVersion = hyperVAgentVersion;
#endif
            _shutdownRemoteHyperVAgentOnDispose = shutdownRemoteHyperVAgentOnDispose;
            _pingTimer = new System.Timers.Timer(PingPeriod);
            _pingTimer.Elapsed += (_, __) => PingSession();
        }
        public IVirtualDisk CreateVirtualDisk(string path, ulong bytesCapacity, uint bytesPerSector, bool containsBootSystemVolume, bool preallocate, System.Threading.CancellationToken cancellationToken)
        {
            var virtualDiskId = CallWithCancellation(() => _generatedClient.VirtualDiskManagement.Create(
                path,
                bytesCapacity.ToString(CultureInfo.InvariantCulture),
                bytesPerSector.ToString(CultureInfo.InvariantCulture),
                containsBootSystemVolume.ToString(),
                preallocate.ToString()
                ), cancellationToken);
            return new RemoteVirtualDisk(virtualDiskId, _generatedClient);
        }

        public Guid StartCreateVirtualDiskTask(string path, ulong bytesCapacity, uint bytesPerSector, bool containsBootSystemVolume, bool preallocate, System.Threading.CancellationToken cancellationToken)
        {
            return CallWithCancellation<Guid>(() => _generatedClient.VirtualDiskManagement.StartCreateVirtualDiskTask(
                path,
                bytesCapacity.ToString(CultureInfo.InvariantCulture),
                bytesPerSector.ToString(CultureInfo.InvariantCulture),
                containsBootSystemVolume.ToString(),
                preallocate.ToString()
                ), cancellationToken);
        }

        public IVirtualDisk GetVirtualDiskFromTask(Guid taskId, System.Threading.CancellationToken cancellationToken)
        {
            var virtualDiskId = CallWithCancellation(() => _generatedClient.VirtualDiskManagement.GetVirtualDiskFromTask(taskId.ToString()), cancellationToken);
            return virtualDiskId == Guid.Empty ? null : new RemoteVirtualDisk(virtualDiskId, _generatedClient);
        }

        public IVirtualDisk OpenVirtualDisk(string path, System.Threading.CancellationToken cancellationToken)
        {
            var virtualDiskId = CallWithCancellation(() => _generatedClient.VirtualDiskManagement.Open(path), cancellationToken);
            return new RemoteVirtualDisk(virtualDiskId, _generatedClient);
        }

        /// <inheritdoc />
        public System.Collections.Generic.IEnumerable<string> GetAvailableVirtualNetworks(System.Threading.CancellationToken cancellationToken)
        {
            return CallWithCancellation(() => _generatedClient.HyperVAgentManagement.GetAvailableVirtualNetworks(_sessionId.ToString()), cancellationToken);
        }

        public bool GetOrCreateVirtualMachineAndAttach(string name, string description, string location, HyperVExtendedParameters extendedParameters, System.Threading.CancellationToken cancellationToken)
        {
            return this.GetOrCreateVirtualMachineAndAttach(name, description, location, extendedParameters, null, cancellationToken);
        }

        public bool GetOrCreateVirtualMachineAndAttach(string name, string description, string location, HyperVExtendedParameters extendedParameters, HyperVVirtualMachineConfiguration configuration, System.Threading.CancellationToken cancellationToken)
        {
            lock (_remoteOperationLock)
            {
                InstallAndStartRemoteProcessIfNeeded(cancellationToken);
                var request = new HyperVVirtualMachineRequest
                {
                    Name = name,
                    Description = description,
                    Location = location,
                    ExtendedParameters = extendedParameters,
                    VirtualMachineConfiguration = configuration
                };

                var hyperVVirtualMachineResponse = CallWithCancellation(() => _generatedClient.HyperVAgentManagement.GetOrCreateVirtualMachineAndAttach(request), cancellationToken);
                _sessionId = hyperVVirtualMachineResponse.SessionId;
                _pingTimer.Start();
                return hyperVVirtualMachineResponse.NewlyCreated;                
            }
        }

        public HyperVVirtualMachineResponse AttachToExistingVirtualMachine(string biosSerialNumber, HyperVExtendedParameters extendedParameters, System.Threading.CancellationToken cancellationToken)
        {
            lock (_remoteOperationLock)
            {
                InstallAndStartRemoteProcessIfNeeded(cancellationToken);
                var request = new HyperVVirtualMachineRequest
                {
                    BiosSerialNumber = biosSerialNumber,
                    ExtendedParameters = extendedParameters
                };

                var hyperVVirtualMachineResponse = CallWithCancellation(() => _generatedClient.HyperVAgentManagement.AttachToExistingVirtualMachine(request), cancellationToken);
                _sessionId = hyperVVirtualMachineResponse.SessionId;
                _pingTimer.Start();
                return hyperVVirtualMachineResponse;                
            }
        }

        public void DeleteVirtualMachine(System.Threading.CancellationToken cancellationToken)
        {
            lock(_remoteOperationLock)
            {
                ExecuteWithCancellation(() => _generatedClient.HyperVAgentManagement.DeleteVirtualMachine(_sessionId.ToString()), cancellationToken);
            }
        }

        public void RenameVirtualMachine(string newVirtualMachineName, System.Threading.CancellationToken cancellationToken)
        {
            ExecuteWithCancellation(() => _generatedClient.HyperVAgentManagement.RenameVirtualMachine(_sessionId.ToString(), newVirtualMachineName), cancellationToken);
        }

        public string GetVirtualMachineName(System.Threading.CancellationToken cancellationToken)
        {
            return CallWithCancellation(() => _generatedClient.HyperVAgentManagement.GetVirtualMachineName(_sessionId.ToString()), cancellationToken);
        }

        public void SetRamMegabytes(ulong ramValue, System.Threading.CancellationToken cancellationToken)
        {
            ExecuteWithCancellation(() => _generatedClient.HyperVAgentManagement.SetRamMegabytes(_sessionId.ToString(), ramValue.ToString(CultureInfo.InvariantCulture)), cancellationToken);
        }

        public void SetProcessorCount(ushort processorCount, System.Threading.CancellationToken cancellationToken)
        {
            ExecuteWithCancellation(() => _generatedClient.HyperVAgentManagement.SetProcessorCount(_sessionId.ToString(), processorCount.ToString(CultureInfo.InvariantCulture)), cancellationToken);
        }

        public void SetAssetTag(string assetTag, System.Threading.CancellationToken cancellationToken)
        {
            ExecuteWithCancellation(() => _generatedClient.HyperVAgentManagement.SetAssetTag(_sessionId.ToString(), assetTag), cancellationToken);
        }

        public int GetMaximumProcessorCount(OperatingSystemFamily operatingSystemFamily, System.Threading.CancellationToken cancellationToken)
        {
            return CallWithCancellation(() => _generatedClient.HyperVAgentManagement.GetMaximumProcessorCount(operatingSystemFamily.ToString()), cancellationToken);
        }

        public void AddNetworkAdapter(string networkAdapterName, System.Threading.CancellationToken cancellationToken)
        {
            ExecuteWithCancellation(() => _generatedClient.HyperVAgentManagement.AddNetworkAdapter(_sessionId.ToString(), networkAdapterName), cancellationToken);
        }

        public void AddDvdDrive(System.Threading.CancellationToken cancellationToken)
        {
            ExecuteWithCancellation(() => _generatedClient.HyperVAgentManagement.AddDvdDrive(_sessionId.ToString()), cancellationToken);
        }

        public void AddIsoImage(string isoPath, System.Threading.CancellationToken cancellationToken)
        {
            ExecuteWithCancellation(() => _generatedClient.HyperVAgentManagement.AddIsoImage(_sessionId.ToString(), isoPath), cancellationToken);
        }

        public void InsertIntegrationServices(System.Threading.CancellationToken cancellationToken)
        {
            ExecuteWithCancellation(() => _generatedClient.HyperVAgentManagement.InsertIntegrationServices(_sessionId.ToString()), cancellationToken);
        }

        public System.Collections.Generic.IEnumerable<string> GetVirtualDisks(System.Threading.CancellationToken cancellationToken)
        {
            return CallWithCancellation(() => _generatedClient.HyperVAgentManagement.GetVirtualDisks(_sessionId.ToString()), cancellationToken);
        }

        public VirtualDiskWithSnapshotsCollection GetVirtualDisksWithSnapshots(System.Threading.CancellationToken cancellationToken)
        {
            return CallWithCancellation(() => _generatedClient.HyperVAgentManagement.GetVirtualDisksWithSnapshots(_sessionId.ToString()), cancellationToken);
        }

        public void AttachVirtualDisk(string diskPath, VirtualMachineStorageController storageController, System.Threading.CancellationToken cancellationToken)
        {
            ExecuteWithCancellation(() => _generatedClient.HyperVAgentManagement.AttachVirtualDisk(_sessionId.ToString(), diskPath, storageController.ToString()), cancellationToken);
        }

        public void DetachVirtualDisk(string diskPath, System.Threading.CancellationToken cancellationToken)
        {
            ExecuteWithCancellation(() => _generatedClient.HyperVAgentManagement.DetachVirtualDisk(_sessionId.ToString(), diskPath), cancellationToken);
        }

        public int GetSnapshotsCount(System.Threading.CancellationToken cancellationToken)
        {
            return CallWithCancellation(() => _generatedClient.HyperVAgentManagement.GetSnapshotsCount(_sessionId.ToString()), cancellationToken);            
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "I know better")]
        [SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "HyperV", Justification = "HyperV is HyperV")]
        public void Shutdown(System.Threading.CancellationToken cancellationToken)
        {
            lock (_remoteOperationLock)
            {
                if (_sessionId != Guid.Empty)
                {
                    _logger.Debug("Trying to shut down remote Hyper-V agent...");
                    bool hyperVAgentStoppedSuccessfully = false;
                    try
                    {
                        hyperVAgentStoppedSuccessfully = CallWithCancellation(() => _generatedClient.HyperVAgentManagement.EndSession(_sessionId.ToString()), cancellationToken);
                    }
                    catch (Exception exc)
                    {
                        _logger.WarnException(exc, "Shutdown method call failed which is normal. Remote HyperV Agent is being terminated");

                        hyperVAgentStoppedSuccessfully = _remoteProcessRunner.Wait(cancellationToken);
                    }

                    _sessionId = Guid.Empty;
                    _pingTimer.Stop();

                    if (hyperVAgentStoppedSuccessfully)
                    {
                        _remoteProcessRunner.Wait(cancellationToken);
                        _logger.Debug("Shutdown of the remote Hyper-V agent has been finished. Trying to delete remote Hyper-V agent's binaries...");

                        _remoteProcessRunner.TerminateProcessAndDeleteBinaries();
                        _remoteShare.DetachShare(Path.GetFileName(_hyperVAgentRemoteLocationOnShare));
                    }                    
                }
            }
        }

        public bool ExistFile(string path, System.Threading.CancellationToken cancellationToken)
        {
            return CallWithCancellation(() => _generatedClient.HyperVAgentManagement.ExistFile(path), cancellationToken);
        }

        public void DeleteFile(string path, System.Threading.CancellationToken cancellationToken)
        {
            ExecuteWithCancellation(() => _generatedClient.HyperVAgentManagement.DeleteFile(path), cancellationToken);
        }

        public VirtualApplianceDisksInformationSummary GetVirtualApplianceDisksSummary(VirtualApplianceDisksInStorageLocationsRequest request, System.Threading.CancellationToken cancellationToken)
        {
            lock(_remoteOperationLock)
            {
                InstallAndStartRemoteProcessIfNeeded(cancellationToken);
                return CallWithCancellation(() => _generatedClient.HyperVAgentManagement.GetVirtualApplianceDisksSummary(request), cancellationToken);
            }
        }

        public ulong GetFreeSpace(string path, System.Threading.CancellationToken cancellationToken)
        {
            lock (_remoteOperationLock)
            {
                InstallAndStartRemoteProcessIfNeeded(cancellationToken);
                return CallWithCancellation(() => _generatedClient.HyperVAgentManagement.GetFreeSpace(path), cancellationToken);
            }
        }

        public Guid InitializeDataTransferSession(string target, System.Threading.CancellationToken cancellationToken)
        {
            lock (_remoteOperationLock)
            {
                InstallAndStartRemoteProcessIfNeeded(cancellationToken);
                return _generatedClient.HyperVAgentManagement.InitializeDataTransferSession(target);
            }
        }

        public void FinalizeDataTransferSession(Guid id, bool deleteData)
        {
            lock (_remoteOperationLock)
            {
                _generatedClient.HyperVAgentManagement.FinalizeDataTransferSession(id.ToString(), deleteData ? bool.TrueString : bool.FalseString);
            }
        }

        public void TransferData(Guid id, int count, byte[] buffer)
        { 
            lock (_remoteOperationLock)
            {
                using (var content = HttpContent.Create(buffer, "application/octet-stream"))
                {
                    _generatedClient.HyperVAgentManagement.TransferData(id.ToString(), count.ToString("D", CultureInfo.InvariantCulture), content);
                }
            }
        }

        public void RearrangeBootOrder()
        {
            _generatedClient.HyperVAgentManagement.RearrangeBootOrder(_sessionId.ToString());
        }

        public ConfigurationSetupStatus GetConfigurationSetupStatus(System.Threading.CancellationToken cancellationToken)
        {
            var options = CallWithCancellation(() => _generatedClient.HyperVAgentManagement.GetConfigurationSetupStatus(_sessionId.ToString()), cancellationToken);

            return options ?? new ConfigurationSetupStatus();
        }

        public void CopyConfigurationFile(string fileName, string remoteFilePath)
        {
            string remoteDirectory = Path.GetDirectoryName(remoteFilePath);
            using (var handle = _remoteLocationShareFactory.Create(_hostName, _userName, _password, (IWmiWrapper)null))
            {
                var tempShare = handle.CreateNetworkShareForRemoteLocation(remoteDirectory, false);
                try
                {
                    var nfsPath = Path.Combine(tempShare, Path.GetFileName(remoteFilePath));
                    if (File.Exists(nfsPath))
                    {
                        File.Delete(nfsPath);
                    }

                    File.Copy(fileName, nfsPath);
                }
                finally
                {
                    handle.DetachShare(tempShare);
                }
            }
        }

        #region IDisposable members

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        #region Methods

        private static T CallWithCancellation<T>(Func<T> clientAsyncCall, System.Threading.CancellationToken cancellationToken)
        {
            var task = Task.Run(() => clientAsyncCall());
            try
            {
                task.Wait(cancellationToken);
            }
            catch (AggregateException exc)
            {
                if (exc.InnerException != null)
                {
                    throw exc.InnerException;
                }

                throw;
            }

            return task.Result;
        }

        private static void ExecuteWithCancellation(Action clientAsyncCall, System.Threading.CancellationToken cancellationToken)
        {
            var task = Task.Run(() => clientAsyncCall());
            try
            {
                task.Wait(cancellationToken);
            }
            catch (AggregateException exc)
            {
                if (exc.InnerException != null)
                {
                    throw exc.InnerException;
                }

                throw;
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "Not here")]
        private void InstallAndStartRemoteProcessIfNeeded(System.Threading.CancellationToken cancellationToken)
        {
            var timeOutCheck = DateTime.UtcNow.AddMilliseconds(MaxConnectionTimeout);
            var isConnected = false;

            string hyperVAgentRemotePath = Path.Combine(_hyperVAgentRemoteLocation, _hyperVAgentExeName);

            Action<bool> checkHyperAgent = (ignoreHyperVAgentVersionMismatch) => //checks hyperVAgent by requesting some endpoint functionality -> if connection/request fails, hyperVAgentWillBeRestarted
            {
                try
                {
                    ExecuteWithCancellation(() => _generatedClient.HyperVAgentManagement.VerifyConnection(), cancellationToken);

                    // Check hyper agent version
                    if (!ignoreHyperVAgentVersionMismatch && this._hyperVAgentVersion != null)
                    {
                        Version hyperVAgentVersion;
                        try
                        {
                            // This call might fail if the Hyper-V agent is old and does not support 'GetVersion' method
                            hyperVAgentVersion = CallWithCancellation(() => _generatedClient.HyperVAgentManagement.GetVersion(), cancellationToken);
                        }
                        catch (Exception exc)
                        {
                            _logger.DebugException(exc, "Got error while getting version of the Hyper-V agent. Looks like the Hyper-V agent is old and does not support this method");
                            throw new InvalidHyperVAgentVersionException();
                        }

                        if (!this._hyperVAgentVersion.Equals(hyperVAgentVersion))
                        {
                            throw new InvalidHyperVAgentVersionException();
                        }
                    }

                    isConnected = true;
                }
                catch (InvalidHyperVAgentVersionException)
                {
                    throw;
                }
                catch (Exception)
                {
                    isConnected = false; //if the connection check fails -> HyperVAgent is not yet started or not fully context initialized -> try again
                    throw new HyperVExportCannotStartException(
                        SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.CouldNotPerformHyperVExportToRemoteServer, _generatedClient.Uri.Port, _generatedClient.Uri.Host));
                }
            };

            while (!isConnected)
            {
                try
                {
                    bool ignoreHyperVAgentVersionMismatch = false;

                    StartRemoteHyperVAgentIfNeeded(hyperVAgentRemotePath, cancellationToken); //has no feedback, hyperVAgentWillBeRestarted could be in progress or could fail
                    cancellationToken.ThrowIfCancellationRequested();

                    int activeProcessCount = this._remoteProcessRunner.GetProcessCountByName(this._hyperVAgentExeName);
                    _logger.Debug("{0} Hyper-V agent process(es) are already running", activeProcessCount);
                    if (activeProcessCount >= MaxActiveHyperVAgents)
                    {
                        _logger.Warn("Number of the running Hyper-V agents (of different versions) on remote host reaches limit (which is {0}). Try to use already running Hyper-V agent of different version which does not guarantee that the Hyper-V export will be succeeded");
                        ignoreHyperVAgentVersionMismatch = true;
                    }

                    checkHyperAgent(ignoreHyperVAgentVersionMismatch);//testing if hyperVAgentWillBeRestarted already have started, hyperVAgentWillBeRestarted finished, hyperVAgentWillBeRestarted works.

                    this._remoteProcessRunner.AttachToProcess(this._hyperVAgentExeName, this._hyperVAgentRemoteLocation);

                }
                catch (HyperVExportCannotStartException exc) //hyperVAgentWillBeRestarted is not working
                {
                    //check if still in timeframe to retry
                    if (DateTime.UtcNow >= timeOutCheck)
                    {
                        _logger.Debug("Cannot connect to Hyper-V Agent", exc);
                        throw;
                    }

                    _logger.DebugException(exc, "Attempt to attach to existing remote Hyper-V Agent has failed. That is strange but trying to wait more");

                    cancellationToken.WaitHandle.WaitOne(ConnectionTimeout);  // Trying to connect instantly generates an exception

                }
            }
        }

        private void StartRemoteHyperVAgentIfNeeded(string processExePath, System.Threading.CancellationToken cancellationToken)
        {
            string lockFile = Path.Combine(_hyperVAgentRemoteLocationOnShare, RemoteLockFile);
            if (File.Exists(lockFile))
            {
                _logger.Info("'{0}' file is present on remote Hyper-V server, waiting till concurrent copying is finished ...");

                DateTime timeOut = DateTime.UtcNow.AddMilliseconds(RemoteCopyWaitTimeout);

                // Wait until completion of concurrent copying
                while (File.Exists(lockFile))
                {
                    if (DateTime.UtcNow > timeOut)
                    {
                        File.Delete(lockFile);
                        _logger.Warn("Wait period expired, file '{0}' had been removed manually. It looks like a process on a concurrent Core is hung or failed");
                    }
                    cancellationToken.WaitHandle.WaitOne(ConnectionTimeout);
                    cancellationToken.ThrowIfCancellationRequested();
                }
            }

            bool remoteProcessIsRunning = (this._remoteProcessRunner.GetProcessIdByPath(processExePath) != 0);
            if (!remoteProcessIsRunning)
            {
                _logger.Debug("Remote process for {0} was not found. Trying to start it ...", processExePath);
                using (File.Create(lockFile, 4096, FileOptions.DeleteOnClose))
                {
                    HyperVAgentCommandLine command = this._commandLine;
                    if (this._commandLine.Port == 0)
                    {
                        _logger.Debug("Adjusting the Hyper-V agent to detect port on start up. Searching a free port starting with {0}", PortDetectionStartValue);
                        command = new HyperVAgentCommandLine
                        {
                            FindPortFrom = PortDetectionStartValue
                        };
                    }

                    this._remoteProcessRunner.StartProcessRemotely(
                        this._hyperVAgentExeName,
                        command.ToString(),
                        this._hyperVAgentLocalLocation,
                        this._hyperVAgentRemoteLocationOnShare,
                        this._hyperVAgentRemoteLocation);

                    cancellationToken.ThrowIfCancellationRequested();
                    cancellationToken.WaitHandle.WaitOne(ConnectionTimeout);  // Trying to connect immediately generates an exception
                }
            }

            uint port = this._commandLine.Port == 0 ? this.WaitForHyperVAgentToStartWithPortDetection(cancellationToken) : this._commandLine.Port;
            if (!remoteProcessIsRunning || (port != this._generatedClient.Uri.Port))
            {
                this._generatedClient = this.CreateHyperVClient(port);
            }
        }

        [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "It's ok")]
        private void PingSession()
        {
            if (_sessionId != Guid.Empty)
            {
                try
                {
                    _generatedClient.HyperVAgentManagement.PingSession(_sessionId.ToString());
                }
                catch(Exception exc)
                {
                    _logger.WarnException(exc, "Sending ping request failed. Session {0} can be stopped by Hyper V Agent", _sessionId);
                }
            }
        }

        private void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (!_disposed)
                {
                    if (_shutdownRemoteHyperVAgentOnDispose)
                    {
                        Shutdown(System.Threading.CancellationToken.None);
                    }

                    _pingTimer.Dispose();

                    if (_generatedClient != null)
                    {
                        _generatedClient = null;
                    }

                    if (_remoteProcessRunner != null)
                    {
                        _remoteProcessRunner = null;
                    }

                    if (_remoteShare != null)
                    {
                        _remoteShare.Dispose();
                        _remoteShare = null;
                    }
                    _disposed = true;
                }
            }
        }

        /// <summary>
        /// Waits while the Hyper-V agent is started due automatic port detection.
        /// Retries
        /// </summary>
        /// <param name="cancellationToken">Cancellation</param>
        /// <returns>Returns detected Hyper-V agent port</returns>
        /// <exception cref="HyperVExportCannotStartException">Failed to detect port within growth of waiting time</exception>
        private uint WaitForHyperVAgentToStartWithPortDetection(System.Threading.CancellationToken cancellationToken)
        {
            uint port = GetRunningHyperVAgentPort();
            int attemptCount = 0;
            while (port == 0 && attemptCount < NewPortWaitRetryCount)
            {
                _logger.Debug("Waiting for Hyper-V agent new port. Attempt number {0}", attemptCount + 1);
                System.Threading.Thread.Sleep(NewPortWaitTimeout);  // wait while the new process is loading
                port = GetRunningHyperVAgentPort();
                cancellationToken.ThrowIfCancellationRequested();
                attemptCount++;
            }

            if (port == 0)
            {
                _logger.Warn("Failed to obtain Hyper-V agent port value ...");
                throw new HyperVExportCannotStartException(VirtualizationLocalization.FailedToStartAgentWithPortDetectionError);
            }

            _logger.Debug("Hyper-V agent port is {0}", port);
            return port;
        }

        /// <summary>
        /// Returns a port for the Hyper-V agent running on the configured path.
        /// Returns zero if no process running with the desired path.
        /// </summary>
        /// <returns>Port of the running Hyper-V agent</returns>
        private uint GetRunningHyperVAgentPort()
        {
            _logger.Debug("Detect port of the running Hyper-V agent\n\tLocation: '{0}'\n\tName: '{1}'", this._hyperVAgentRemoteLocation, this._hyperVAgentExeName);

            string matchPath = Path.Combine(this._hyperVAgentRemoteLocation, this._hyperVAgentExeName);
            _logger.Debug("Get ID for the running process: '{0}'", matchPath);
            uint processId = this._wmiServices.GetProcessForPath(matchPath);
            if (processId != 0)
            {
                _logger.Debug("Process found. Obtaining process information ...");
                ProcessInfo processInfo = this._wmiServices.GetProcessInfo(processId);
                var agentCommand = new HyperVAgentCommandLine(processInfo.CommandLine.Split(new[] { ' ' }));
                _logger.Debug("Found the port of the Hyper-V agent : {0}", agentCommand.Port);
                return agentCommand.Port;

            }
            else
            {
                _logger.Debug("The running process '{0}' was not found", matchPath);
                return 0;
            }
        }

        private ICommonClient CreateHyperVClient(uint port)
        {
            var hyperVAgentUri = this.CreateHyperVAgentClientUri(port);

            var hyperVClient = _commonClientFactory.Create(hyperVAgentUri);
            ((IClientAuthentication)hyperVClient).UseSpecificCredentials(new NetworkCredential(this._userName, this._password));

            return hyperVClient;
        }

        private Uri CreateHyperVAgentClientUri(uint port)
        {
            string hyperVAgentUri = string.Format(CultureInfo.InvariantCulture, this._remoteHyperVAgentUriTemplate, this._hostName, port);
            _logger.Trace("The URI for the Hyper-V agent communication : '{0}'", hyperVAgentUri);
            return new Uri(hyperVAgentUri);
        }

        #endregion

    }
#pragma warning restore 1591
}
