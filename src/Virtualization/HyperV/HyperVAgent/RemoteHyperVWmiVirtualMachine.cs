/*
 * Drives a virtual machine on a remote Hyper-V host by forwarding each operation to an
 * IRemoteHyperVAgent, adding the cancellation token and extended parameters captured at
 * construction. A caller first attaches through one of the InitializeAndAttach overloads or
 * through Attach. These set the attached flag and remember the VM's remote location, and Attach
 * also records its name. Most VM operations then call CheckIfAttached and throw
 * InvalidOperationException if no attach has happened yet. Disk uploads stream a local file in 4
 * MiB chunks through a data transfer session that is finalized whether the copy succeeds or fails.
 * Dispose releases the agent once and clears the reference.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Implementation.Utilities;
using Replay.Localization.Base.Contracts;
using Replay.Logging;

namespace Replay.Common.Implementation.Virtualization.HyperV.HyperVAgent
{
    public class RemoteHyperVWmiVirtualMachine : IRemoteHyperVWmiVirtualMachine
    {
        private static readonly ILogger _logger = LoggerFactory.Instance.GetCurrentClassLogger();

        /// <summary>
        /// Supplies UseVhdx and Preallocate to disk methods, and is passed whole to the agent on
        /// every attach.
        /// </summary>
        private readonly HyperVExtendedParameters _extendedParameters;
        /// <summary>
        /// Captured once and handed to most agent calls; methods with canBeCancelled substitute
        /// CancellationToken.None when it is false.
        /// </summary>
        private readonly CancellationToken _cancellationToken;

        /// <summary>
        /// Not readonly because Dispose sets it to null after releasing it.
        /// </summary>
        private IRemoteHyperVAgent _remoteHyperVAgent;
        /// <summary>
        /// Null until an attach; InitializeAndAttach stores the caller's location, while Attach
        /// takes it from the agent's response.
        /// </summary>
        private string _actualRemoteLocation;
        /// <summary>
        /// Set by Attach and RenameVirtualMachine; when null or empty, GetVirtualMachineName asks
        /// the agent instead.
        /// </summary>
        private string _actualRemoteName;
        /// <summary>
        /// Only Attach assigns this, so it stays null after either InitializeAndAttach overload.
        /// </summary>
        private string _biosSerialNumber;
        /// <summary>
        /// Set by every attach path and cleared by Delete; the sole input to IsAttached.
        /// </summary>
        private bool _attached;
        private bool _disposed;

        /// <summary>
        /// Only the configuration overload of InitializeAndAttach fills this in.
        /// </summary>
        private ConfigurationSetupStatus _configurationSetupStatus;

        public RemoteHyperVWmiVirtualMachine(
            IRemoteHyperVAgent remoteHyperVAgent,
            string remoteHostName,
            HyperVExtendedParameters extendedParameters,
            CancellationToken cancellationToken)
        {
            _remoteHyperVAgent = remoteHyperVAgent;
            RemoteHostName = remoteHostName;
            _extendedParameters = extendedParameters;
            _cancellationToken = cancellationToken;
        }

        public string RemoteHostName { get; private set; }

        public string VirtualMachineLocation
        {
            get { return _actualRemoteLocation; }
        }

        public string VirtualMachineBiosSerialNumber
        {
            get { return _biosSerialNumber; }
        }

        public ConfigurationSetupStatus ConfigurationSetupStatus
        {
            // Callers never see null; before a configured attach they get a fresh default status.
            get { return _configurationSetupStatus ?? new ConfigurationSetupStatus(); }
        }

        public string GetDiskPathFromName(string name)
        {
            // Needs an attach first, because Path.Combine throws on a null location; e.g. location
            // "E:\VMs\Web", name "disk0" and UseVhdx true give "E:\VMs\Web\disk0.vhdx".
            string path = Path.Combine(_actualRemoteLocation, name + (_extendedParameters.UseVhdx ? ".vhdx" : ".vhd"));
            return path;
        }

        public IVirtualDisk CreateVirtualDisk(string path, ulong bytesCapacity, uint bytesPerSector, bool containsBootSystemVolume)
        {
            IVirtualDisk virtualDisk = _remoteHyperVAgent.CreateVirtualDisk(
                path,
                bytesCapacity,
                bytesPerSector,
                containsBootSystemVolume,
                _extendedParameters.Preallocate,
                _cancellationToken);
            return virtualDisk;
        }

        /// <summary>
        /// Returns only a task id; pass it to GetVirtualDiskFromTask to obtain the created disk.
        /// </summary>
        public Guid StartCreateVirtualDiskTask(string path, ulong bytesCapacity, uint bytesPerSector, bool containsBootSystemVolume)
        {
            Guid virtualDiskCreationTaskId = _remoteHyperVAgent.StartCreateVirtualDiskTask(
                path,
                bytesCapacity,
                bytesPerSector,
                containsBootSystemVolume,
                _extendedParameters.Preallocate,
                _cancellationToken);
            return virtualDiskCreationTaskId;
        }

        public IVirtualDisk GetVirtualDiskFromTask(Guid taskId)
        {
            IVirtualDisk virtualDisk = _remoteHyperVAgent.GetVirtualDiskFromTask(taskId, _cancellationToken);
            return virtualDisk;
        }

        public IVirtualDisk OpenVirtualDisk(string path, bool canBeCancelled = true)
        {
            // With canBeCancelled false the open ignores the stored token, so it still runs after
            // cancellation has been requested.
            IVirtualDisk virtualDisk = _remoteHyperVAgent.OpenVirtualDisk(path, canBeCancelled ? _cancellationToken : CancellationToken.None);
            return virtualDisk;
        }

        /// <summary>
        /// Two tokens are in play: the stored one for opening the session, and the
        /// cancellationToken argument checked between chunks.
        /// </summary>
        public void UploadVirtualDisk(
            string localSourcePath,
            string remoteTargetPath,
            CancellationToken cancellationToken,
            Action<ulong, ulong> progressCallback = null)
        {
            _logger.Debug("Uploading a virtual disk to remote virtual machine from '{0}' to '{1}'", localSourcePath, remoteTargetPath);

            // 4 * 1024 * 1024 = 4,194,304 bytes per transfer call.
            byte[] buf = new byte[4 * 1024 * 1024];
            var sessionId = _remoteHyperVAgent.InitializeDataTransferSession(remoteTargetPath, _cancellationToken);

            // An empty Guid means the agent could not open the session; throwing before the try
            // block keeps FinalizeDataTransferSession from being called for it.
            if (sessionId == Guid.Empty)
            {
                _logger.Debug("Something went wrong: an attempt to open an existing session multiple times ...");
                throw new InvalidOperationException(VirtualizationLocalization.DataTransferSessionInitializationFailed);
            }

            // Passed to FinalizeDataTransferSession; it is true only when the copy loop exited
            // through an exception.
            bool canceled = false;
            try
            {
                using (FileStream fileStream = new FileStream(localSourcePath, FileMode.Open, FileAccess.Read))
                {
                    ulong transferredBytes = 0;
                    ulong virtualDiskSize = (ulong)fileStream.Length;

                    // A zero-length file skips the loop but still opens and finalizes a session.
                    while (transferredBytes < virtualDiskSize)
                    {
                        int count = buf.Length;
                        // For a 10 MiB file the counts are 4,194,304, 4,194,304 and then
                        // 10,485,760 − 8,388,608 = 2,097,152.
                        if (virtualDiskSize - transferredBytes < (ulong)buf.Length)
                        {
                            count = (int)(virtualDiskSize - transferredBytes);
                        }

                        int read = fileStream.Read(buf, 0, count);

                        // Sends only the first read bytes of the buffer, and progress advances by
                        // the same amount.
                        _remoteHyperVAgent.TransferData(sessionId, read, buf);
                        transferredBytes += (ulong)read;

                        if (progressCallback != null)
                        {
                            progressCallback(transferredBytes, virtualDiskSize);
                        }

                        // Cancellation is noticed only after a whole chunk has been sent and
                        // reported, never mid-chunk.
                        cancellationToken.ThrowIfCancellationRequested();
                    }
                }
            }
            catch (OperationCanceledException)
            {
                // Both handlers mark the transfer as aborted and rethrow with the original stack
                // trace.
                _logger.Warn("Upload of the virtual disk has been cancelled ...");
                canceled = true;
                throw;
            }
            catch (Exception ex)
            {
                _logger.ErrorException(ex, "Failed to upload virtual disk ...");
                canceled = true;
                throw;
            }
            finally
            {
                // Always reached: with canceled false after a full copy, and true after any
                // exception from the loop.
                _remoteHyperVAgent.FinalizeDataTransferSession(sessionId, canceled);
            }
        }

        public IEnumerable<string> GetAvailableVirtualNetworks()
        {
            return _remoteHyperVAgent.GetAvailableVirtualNetworks(_cancellationToken);
        }

        public bool InitializeAndAttach(string name, string description, string location)
        {
            // Returns the agent's flag as is; this overload leaves _configurationSetupStatus
            // untouched.
            bool created = _remoteHyperVAgent.GetOrCreateVirtualMachineAndAttach(
                name,
                description,
                location,
                _extendedParameters,
                _cancellationToken);
            _actualRemoteLocation = location;

            _attached = true;
            return created;
        }

        public bool InitializeAndAttach(string name, string description, string location, HyperVVirtualMachineConfiguration configuration)
        {
            // The clone is what gets its file names rewritten by
            // CopyConfigurationFilesToRemoteMachine, so the caller's configuration keeps its local
            // paths.
            var requestConfiguration = DataContractCloning.Clone(configuration);

            // Must run before the create call so the request already names the copied remote
            // files.
            CopyConfigurationFilesToRemoteMachine(requestConfiguration, location);

            bool created = _remoteHyperVAgent.GetOrCreateVirtualMachineAndAttach(
                name,
                description,
                location,
                _extendedParameters,
                requestConfiguration,
                _cancellationToken);

            // Read right after creation so that ConfigurationSetupStatus reports this attach's
            // result.
            _configurationSetupStatus = _remoteHyperVAgent.GetConfigurationSetupStatus(_cancellationToken);

            _actualRemoteLocation = location;
            _attached = true;
            return created;
        }

        public void Attach(string biosSerialNumber)
        {
            // Finds an existing VM by BIOS serial number; the location and name come from the
            // agent's response, not from the caller.
            var hyperVVmResponse = _remoteHyperVAgent.AttachToExistingVirtualMachine(biosSerialNumber, _extendedParameters, _cancellationToken);

            _biosSerialNumber = biosSerialNumber;
            _actualRemoteLocation = hyperVVmResponse.RemoteVirtualMachineSettings.Location;
            _actualRemoteName = hyperVVmResponse.RemoteVirtualMachineSettings.Name;
            _attached = true;
        }

        public void Delete(bool canBeCancelled = true)
        {
            // Not guarded by CheckIfAttached; clearing the flag afterwards makes later guarded
            // calls throw.
            _remoteHyperVAgent.DeleteVirtualMachine(canBeCancelled ? _cancellationToken : CancellationToken.None);
            _attached = false;
        }

        public void RenameVirtualMachine(string newVirtualMachineName)
        {
            CheckIfAttached();
            _remoteHyperVAgent.RenameVirtualMachine(newVirtualMachineName, _cancellationToken);
            // Updates the cache only after the remote rename returns, so a failed rename leaves
            // the old name in place.
            _actualRemoteName = newVirtualMachineName;
        }

        public string GetVirtualMachineName()
        {
            CheckIfAttached();
            // A cached name saves a round trip to the agent.
            return string.IsNullOrEmpty(_actualRemoteName)
                ? _remoteHyperVAgent.GetVirtualMachineName(_cancellationToken)
                : _actualRemoteName;
        }

        public void SetRamMegabytes(ulong ramValue)
        {
            CheckIfAttached();
            _remoteHyperVAgent.SetRamMegabytes(ramValue, _cancellationToken);
        }

        public void SetProcessorCount(ushort processorCount)
        {
            CheckIfAttached();
            _remoteHyperVAgent.SetProcessorCount(processorCount, _cancellationToken);
        }

        public void SetAssetTag(string assetTag)
        {
            CheckIfAttached();
            _remoteHyperVAgent.SetAssetTag(assetTag, _cancellationToken);
        }

        public int GetMaximumProcessorCount(OperatingSystemFamily operatingSystemFamily)
        {
            CheckIfAttached();
            return _remoteHyperVAgent.GetMaximumProcessorCount(operatingSystemFamily, _cancellationToken);
        }

        public void AddNetworkAdapter(string networkAdapterName)
        {
            CheckIfAttached();
            _remoteHyperVAgent.AddNetworkAdapter(networkAdapterName, _cancellationToken);
        }

        public void AddDvdDrive()
        {
            CheckIfAttached();
            _remoteHyperVAgent.AddDvdDrive(_cancellationToken);
        }

        public void AddIsoImage(string isoPath)
        {
            CheckIfAttached();
            _remoteHyperVAgent.AddIsoImage(isoPath, _cancellationToken);
        }

        public void InsertIntegrationServices()
        {
            CheckIfAttached();
            _remoteHyperVAgent.InsertIntegrationServices(_cancellationToken);
        }

        public IEnumerable<string> GetVirtualDisks(bool canBeCancelled = true)
        {
            CheckIfAttached();
            // Like the other canBeCancelled methods, passing false lets the listing run even after
            // cancellation has been requested.
            IEnumerable<string> result = _remoteHyperVAgent.GetVirtualDisks(canBeCancelled ? _cancellationToken : CancellationToken.None);
            return result;
        }

        public VirtualDiskWithSnapshotsCollection GetVirtualDisksWithSnapshots()
        {
            CheckIfAttached();
            return _remoteHyperVAgent.GetVirtualDisksWithSnapshots(_cancellationToken);
        }

        public void AttachVirtualDisk(string diskPath, VirtualMachineStorageController storageController)
        {
            CheckIfAttached();
            _remoteHyperVAgent.AttachVirtualDisk(diskPath, storageController, _cancellationToken);
        }

        public void DetachVirtualDisk(string diskPath, bool canBeCancelled = true)
        {
            CheckIfAttached();
            // With canBeCancelled false, detaching ignores the stored token, so a disk can still
            // be detached after cancellation has been requested.
            _remoteHyperVAgent.DetachVirtualDisk(diskPath, canBeCancelled ? _cancellationToken : CancellationToken.None);
        }

        public int GetSnapshotsCount()
        {
            CheckIfAttached();

            int numberOfSnapshots = _remoteHyperVAgent.GetSnapshotsCount(_cancellationToken);
            return numberOfSnapshots;
        }

        public bool ExistVirtualDiskFile(string path, bool canBeCancelled = true)
        {
            CheckIfAttached();
            return _remoteHyperVAgent.ExistFile(path, canBeCancelled ? _cancellationToken : CancellationToken.None);
        }

        public void DeleteVirtualDiskFile(string path, bool canBeCancelled = true)
        {
            CheckIfAttached();
            _remoteHyperVAgent.DeleteFile(path, canBeCancelled ? _cancellationToken : CancellationToken.None);
        }

        public void RearrangeBootOrder()
        {
            CheckIfAttached();
            // The only agent call here that takes no cancellation token.
            _remoteHyperVAgent.RearrangeBootOrder();
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The error message names the remote host taken from the constructor.
        /// </summary>
        private void CheckIfAttached()
        {
            if (!IsAttached())
            {
                throw new InvalidOperationException(
                    SafeFormatter.Format(VirtualizationLocalization.Culture, VirtualizationLocalization.ConnectToVMHasntEstab, RemoteHostName));
            }
        }

        private bool IsAttached()
        {
            return _attached;
        }

        private void CopyConfigurationFilesToRemoteMachine(HyperVVirtualMachineConfiguration configuration, string location)
        {
            // Modifies each entry in place; the caller passes the clone.
            foreach (var configurationFile in configuration.ConfigurationFiles)
            {
                // Keeps only the file name part, e.g. "C:\cfg\vm.xml" with location "E:\VMs\Web"
                // becomes "E:\VMs\Web\vm.xml".
                var completeFilePath = Path.Combine(location, Path.GetFileName(configurationFile.FileName));

                _remoteHyperVAgent.CopyConfigurationFile(configurationFile.FileName, completeFilePath);

                configurationFile.FileName = completeFilePath;
            }
        }

        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Naming", "CA2204:Literals should be spelled correctly", MessageId = "HyperV", Justification = "HyperV is HyperV")]
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes", Justification = "No exceptions from Dispose")]
        private void Dispose(bool disposing)
        {
            // The _disposed check makes repeated Dispose calls harmless, and nulling the agent
            // keeps it from being released twice.
            if (disposing)
            {
                // Dispose managed resources.

                if (!_disposed)
                {
                    if (_remoteHyperVAgent != null)
                    {
                        _logger.Debug("Disposing remote Hyper-V agent...");
                        _remoteHyperVAgent.Dispose();
                        _remoteHyperVAgent = null;
                    }

                    _disposed = true;
                }
            }
        }
    }
}
