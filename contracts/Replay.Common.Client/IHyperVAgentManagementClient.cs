/*
 * Declares the calls a client makes to the Hyper-V agent's virtual machine service. A request
 * creates or attaches a machine, and later calls name that machine by a session id string. Host
 * files, free space, appliance disk summaries and bulk data transfers have calls of their own,
 * keyed by path, request or transfer id.
 */
using System;
using Microsoft.Http;
using Replay.Common.Contracts.Appliance.Virtual.StorageMetadata;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Virtualization.HyperV;

namespace Replay.Common.Client
{
    /// <summary>
    /// The Hyper-V agent's virtual machine service: sessions by id, files and data transfers on
    /// the host. Numbers and flags travel as invariant text.
    /// </summary>
    public interface IHyperVAgentManagementClient
    {
        /// <summary>
        /// It returns nothing, so an agent that can't be reached can only show up as an exception.
        /// </summary>
        void VerifyConnection();

        Version GetVersion();

        /// <summary>
        /// Takes the same request type and returns the same response type as
        /// AttachToExistingVirtualMachine below.
        /// </summary>
        HyperVVirtualMachineResponse GetOrCreateVirtualMachineAndAttach(HyperVVirtualMachineRequest request);

        HyperVVirtualMachineResponse AttachToExistingVirtualMachine(HyperVVirtualMachineRequest request);

        void DeleteVirtualMachine(string sessionId);

        bool EndSession(string sessionId);

        void PingSession(string sessionId);

        void RenameVirtualMachine(string sessionId, string newVirtualMachineName);

        string GetVirtualMachineName(string sessionId);

        void SetRamMegabytes(string sessionId, string ramValue);

        void SetProcessorCount(string sessionId, string processorCount);

        void SetAssetTag(string sessionId, string assetTag);

        /// <summary>
        /// Keyed by operating system family and not by session, so it can be asked before any
        /// machine exists.
        /// </summary>
        int GetMaximumProcessorCount(string operatingSystemFamily);

        VirtualNetworksCollection GetAvailableVirtualNetworks(string sessionId);

        void AddNetworkAdapter(string sessionId, string networkAdapterName);

        void AddDvdDrive(string sessionId);

        void AddIsoImage(string sessionId, string isoPath);

        void InsertIntegrationServices(string sessionId);

        VirtualDiskCollection GetVirtualDisks(string sessionId);

        VirtualDiskWithSnapshotsCollection GetVirtualDisksWithSnapshots(string sessionId);

        void AttachVirtualDisk(string sessionId, string diskPath, string storageController);

        void DetachVirtualDisk(string sessionId, string diskPath);

        int GetSnapshotsCount(string sessionId);

        void RearrangeBootOrder(string sessionId);

        ConfigurationSetupStatus GetConfigurationSetupStatus(string sessionId);

        bool ExistFile(string path);

        void DeleteFile(string path);

        ulong GetFreeSpace(string path);

        VirtualApplianceDisksInformationSummary GetVirtualApplianceDisksSummary(VirtualApplianceDisksInStorageLocationsRequest request);

        /// <summary>
        /// Returns a Guid, while TransferData and FinalizeDataTransferSession take a transfer id as
        /// text.
        /// </summary>
        Guid InitializeDataTransferSession(string target);

        void FinalizeDataTransferSession(string id, string deleteData);

        /// <summary>
        /// The count goes as text like the other numbers, and the bytes go in the content body.
        /// </summary>
        void TransferData(string id, string count, HttpContent content);
    }
}
