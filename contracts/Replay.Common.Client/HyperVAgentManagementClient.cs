// Stands in for the virtual machine service of the product's Hyper-V agent (HyperVAgent.exe, on a
// Hyper-V host, reached through the product's WCF client), which can't be had: the agent answers
// in this process, on the host stand-in HyperVAgentHost. Its sessions are the agent's own
// HyperVVirtualMachinesManager over the host's machines; files and data transfers are the host's
// files. Each client is a newly started agent (earlier sessions are unknown to it); the host's
// machines stay. Failures come back as ClientServerErrorException around the agent's exception
// (an unknown session: InvalidOperationException "Virtual machine has not been found.").
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Http;
using Replay.Common.Contracts.Appliance.Virtual.StorageMetadata;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Product;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Virtualization.HyperV;
using Replay.Common.Implementation.Virtualization.HyperV.HyperVAgent;

namespace Replay.Common.Client
{
    public class HyperVAgentManagementClient : IHyperVAgentManagementClient
    {
        private readonly Uri _address;
        private readonly HyperVAgentHost _host;
        private readonly HyperVVirtualMachinesManager _sessions;

        /// <summary>
        /// The file of this machine each open data transfer writes.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, string> _transfers = new ConcurrentDictionary<Guid, string>();

        public HyperVAgentManagementClient(Uri address, HyperVAgentHost host)
        {
            _address = address;
            _host = host;
            _sessions = new HyperVVirtualMachinesManager(host);
        }

        public void VerifyConnection()
        {
        }

        /// <summary>
        /// The agent is built with the product: the product's release version.
        /// </summary>
        public Version GetVersion()
        {
            return ReleaseVersion.CurrentVersion;
        }

        public HyperVVirtualMachineResponse GetOrCreateVirtualMachineAndAttach(HyperVVirtualMachineRequest request)
        {
            return HyperVAgentAnswer.Of(() => _sessions.GetOrCreateVirtualMachineAndAttach(request, _address.Host, null, null, (uint)_address.Port, CancellationToken.None));
        }

        public HyperVVirtualMachineResponse AttachToExistingVirtualMachine(HyperVVirtualMachineRequest request)
        {
            return HyperVAgentAnswer.Of(() => _sessions.AttachToExistingVirtualMachine(request, _address.Host, null, null, (uint)_address.Port, CancellationToken.None));
        }

        public void DeleteVirtualMachine(string sessionId)
        {
            HyperVAgentAnswer.Of(() => _sessions.DeleteVirtualMachine(Guid.Parse(sessionId)));
        }

        /// <summary>
        /// True when no session is left, and the agent would exit.
        /// </summary>
        public bool EndSession(string sessionId)
        {
            return HyperVAgentAnswer.Of(() =>
            {
                _sessions.RemoveVirtualMachine(Guid.Parse(sessionId));
                return !_sessions.HasPendingVirtualMachines();
            });
        }

        public void PingSession(string sessionId)
        {
            HyperVAgentAnswer.Of(() => _sessions.PingVirtualMachine(Guid.Parse(sessionId)));
        }

        public void RenameVirtualMachine(string sessionId, string newVirtualMachineName)
        {
            HyperVAgentAnswer.Of(() => _sessions.RenameVirtualMachine(Guid.Parse(sessionId), newVirtualMachineName));
        }

        public string GetVirtualMachineName(string sessionId)
        {
            return HyperVAgentAnswer.Of(() => _sessions.GetVirtualMachineName(Guid.Parse(sessionId)));
        }

        public void SetRamMegabytes(string sessionId, string ramValue)
        {
            HyperVAgentAnswer.Of(() => _sessions.SetRamMegabytes(Guid.Parse(sessionId), ulong.Parse(ramValue, CultureInfo.InvariantCulture)));
        }

        public void SetProcessorCount(string sessionId, string processorCount)
        {
            HyperVAgentAnswer.Of(() => _sessions.SetProcessorCount(Guid.Parse(sessionId), ushort.Parse(processorCount, CultureInfo.InvariantCulture)));
        }

        public void SetAssetTag(string sessionId, string assetTag)
        {
            HyperVAgentAnswer.Of(() => _sessions.SetAssetTag(Guid.Parse(sessionId), assetTag));
        }

        public int GetMaximumProcessorCount(string operatingSystemFamily)
        {
            return HyperVAgentAnswer.Of(() => _sessions.GetMaximumProcessorCount((OperatingSystemFamily)Enum.Parse(typeof(OperatingSystemFamily), operatingSystemFamily)));
        }

        public VirtualNetworksCollection GetAvailableVirtualNetworks(string sessionId)
        {
            return HyperVAgentAnswer.Of(() => _sessions.GetAvailableVirtualNetworks(Guid.Parse(sessionId)));
        }

        public void AddNetworkAdapter(string sessionId, string networkAdapterName)
        {
            HyperVAgentAnswer.Of(() => _sessions.AddNetworkAdapter(Guid.Parse(sessionId), networkAdapterName));
        }

        public void AddDvdDrive(string sessionId)
        {
            HyperVAgentAnswer.Of(() => _sessions.AddDvdDrive(Guid.Parse(sessionId)));
        }

        public void AddIsoImage(string sessionId, string isoPath)
        {
            HyperVAgentAnswer.Of(() => _sessions.AddIsoImage(Guid.Parse(sessionId), isoPath));
        }

        public void InsertIntegrationServices(string sessionId)
        {
            HyperVAgentAnswer.Of(() => _sessions.InsertIntegrationServices(Guid.Parse(sessionId)));
        }

        public VirtualDiskCollection GetVirtualDisks(string sessionId)
        {
            return HyperVAgentAnswer.Of(() => _sessions.GetVirtualDisks(Guid.Parse(sessionId)));
        }

        public VirtualDiskWithSnapshotsCollection GetVirtualDisksWithSnapshots(string sessionId)
        {
            return HyperVAgentAnswer.Of(() => _sessions.GetVirtualDisksWithSnapshots(Guid.Parse(sessionId)));
        }

        public void AttachVirtualDisk(string sessionId, string diskPath, string storageController)
        {
            HyperVAgentAnswer.Of(() => _sessions.AttachVirtualDisk(Guid.Parse(sessionId), diskPath, (VirtualMachineStorageController)Enum.Parse(typeof(VirtualMachineStorageController), storageController)));
        }

        public void DetachVirtualDisk(string sessionId, string diskPath)
        {
            HyperVAgentAnswer.Of(() => _sessions.DetachVirtualDisk(Guid.Parse(sessionId), diskPath));
        }

        public int GetSnapshotsCount(string sessionId)
        {
            return HyperVAgentAnswer.Of(() => _sessions.GetSnapshotsCount(Guid.Parse(sessionId)));
        }

        public void RearrangeBootOrder(string sessionId)
        {
            HyperVAgentAnswer.Of(() => _sessions.RearrangeBootOrder(Guid.Parse(sessionId)));
        }

        public ConfigurationSetupStatus GetConfigurationSetupStatus(string sessionId)
        {
            return HyperVAgentAnswer.Of(() => _sessions.GetConfigurationSetupStatus(Guid.Parse(sessionId)));
        }

        public bool ExistFile(string path)
        {
            return File.Exists(_host.GetLocalPath(path));
        }

        public void DeleteFile(string path)
        {
            HyperVAgentAnswer.Of(() => File.Delete(_host.GetLocalPath(path)));
        }

        /// <summary>
        /// The free bytes of the volume that holds the host's folder.
        /// </summary>
        public ulong GetFreeSpace(string path)
        {
            return HyperVAgentAnswer.Of(() => (ulong)new DriveInfo(Path.GetFullPath(_host.GetLocalPath(path))).AvailableFreeSpace);
        }

        /// <summary>
        /// Not served: the agent's appliance summary (HyperVVirtualApplianceDiskProvider) reads the
        /// storage folders and disks at their host paths as its own files, and each disk's id
        /// through Windows' virtual disk API.
        /// </summary>
        public VirtualApplianceDisksInformationSummary GetVirtualApplianceDisksSummary(VirtualApplianceDisksInStorageLocationsRequest request)
        {
            return HyperVAgentAnswer.Of<VirtualApplianceDisksInformationSummary>(() => throw new NotSupportedException("The Hyper-V agent stand-in gives no appliance disk summary."));
        }

        /// <summary>
        /// A new empty file at the target; Guid.Empty while another transfer writes it.
        /// </summary>
        public Guid InitializeDataTransferSession(string target)
        {
            return HyperVAgentAnswer.Of(() =>
            {
                string file = _host.GetLocalPath(target);
                lock (_transfers)
                {
                    if (_transfers.Values.Contains(file))
                    {
                        return Guid.Empty;
                    }

                    Directory.CreateDirectory(Path.GetDirectoryName(file));
                    File.Create(file).Dispose();
                    var id = Guid.NewGuid();
                    _transfers[id] = file;
                    return id;
                }
            });
        }

        /// <summary>
        /// Appends the first count bytes of the content to the transfer's file.
        /// </summary>
        public void TransferData(string id, string count, HttpContent content)
        {
            HyperVAgentAnswer.Of(() =>
            {
                using (var stream = new FileStream(GetTransferFile(id), FileMode.Append, FileAccess.Write))
                {
                    stream.Write(content.ReadAsByteArray(), 0, int.Parse(count, CultureInfo.InvariantCulture));
                }
            });
        }

        /// <summary>
        /// Ends the transfer, deleting its file when asked.
        /// </summary>
        public void FinalizeDataTransferSession(string id, string deleteData)
        {
            HyperVAgentAnswer.Of(() =>
            {
                string file = GetTransferFile(id);
                _transfers.TryRemove(Guid.Parse(id), out file);
                if (bool.Parse(deleteData))
                {
                    File.Delete(file);
                }
            });
        }

        private string GetTransferFile(string id)
        {
            string file;
            if (!_transfers.TryGetValue(Guid.Parse(id), out file))
            {
                throw new InvalidOperationException("Unknown data transfer session " + id);
            }

            return file;
        }
    }
}
