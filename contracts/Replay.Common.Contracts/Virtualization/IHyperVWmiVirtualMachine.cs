using System;
using System.Collections.Generic;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Virtualization.HyperV;

namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// One virtual machine on a Hyper-V host, driven through WMI (locally) or the Hyper-V agent
    /// (remotely). Most members need a prior InitializeAndAttach or Attach.
    /// </summary>
    public interface IHyperVWmiVirtualMachine : IDisposable
    {
        string VirtualMachineBiosSerialNumber { get; }

        string VirtualMachineLocation { get; }

        ConfigurationSetupStatus ConfigurationSetupStatus { get; }

        string GetDiskPathFromName(string name);

        /// <summary>Finds the machine at location or creates it; true when it was created.</summary>
        bool InitializeAndAttach(string name, string description, string location);

        bool InitializeAndAttach(string name, string description, string location, HyperVVirtualMachineConfiguration configuration);

        void Attach(string biosSerialNumber);

        void Delete(bool canBeCancelled = true);

        void RenameVirtualMachine(string newVirtualMachineName);

        IEnumerable<string> GetAvailableVirtualNetworks();

        string GetVirtualMachineName();

        void SetRamMegabytes(ulong ramValue);

        void SetProcessorCount(ushort processorCount);

        void SetAssetTag(string assetTag);

        int GetMaximumProcessorCount(OperatingSystemFamily operatingSystemFamily);

        void AddNetworkAdapter(string networkAdapterName);

        void AddDvdDrive();

        void AddIsoImage(string isoPath);

        void InsertIntegrationServices();

        IEnumerable<string> GetVirtualDisks(bool canBeCancelled = true);

        VirtualDiskWithSnapshotsCollection GetVirtualDisksWithSnapshots();

        void AttachVirtualDisk(string diskPath, VirtualMachineStorageController storageController);

        void DetachVirtualDisk(string diskPath, bool canBeCancelled = true);

        int GetSnapshotsCount();

        void RearrangeBootOrder();
    }
}
