/*
 * Drives the Hyper-V agent of one remote host: creating and opening virtual disks, creating or
 * attaching to a virtual machine and changing its hardware, and copying data onto the host. The
 * machine-level calls take no machine argument, so they act on the machine that
 * GetOrCreateVirtualMachineAndAttach or AttachToExistingVirtualMachine attached the session to.
 * Most calls take a cancellation token; the data transfer, boot order and configuration file copy
 * calls do not.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Replay.Common.Contracts.Metadata.System;
using Replay.Common.Contracts.Virtualization;
using Replay.Common.Contracts.Virtualization.HyperV;

namespace Replay.Common.Implementation.Virtualization.HyperV.HyperVAgent
{
    /// <summary>
    /// The Hyper-V agent on a remote host: one virtual machine session, its disks and file
    /// transfers to the host.
    /// </summary>
    public interface IRemoteHyperVAgent : IDisposable
    {
        IVirtualDisk CreateVirtualDisk(string path, ulong bytesCapacity, uint bytesPerSector, bool containsBootSystemVolume, bool preallocate, CancellationToken cancellationToken);

        /// <summary>
        /// Takes the same arguments as CreateVirtualDisk but returns a task id instead;
        /// GetVirtualDiskFromTask takes that id and returns the disk.
        /// </summary>
        Guid StartCreateVirtualDiskTask(string path, ulong bytesCapacity, uint bytesPerSector, bool containsBootSystemVolume, bool preallocate, CancellationToken cancellationToken);

        IVirtualDisk GetVirtualDiskFromTask(Guid taskId, CancellationToken cancellationToken);

        IVirtualDisk OpenVirtualDisk(string path, CancellationToken cancellationToken);

        IEnumerable<string> GetAvailableVirtualNetworks(CancellationToken cancellationToken);

        /// <summary>
        /// The overload below takes a machine configuration as well; both return a bool.
        /// </summary>
        bool GetOrCreateVirtualMachineAndAttach(string name, string description, string location, HyperVExtendedParameters extendedParameters, CancellationToken cancellationToken);

        bool GetOrCreateVirtualMachineAndAttach(string name, string description, string location, HyperVExtendedParameters extendedParameters, HyperVVirtualMachineConfiguration configuration, CancellationToken cancellationToken);

        /// <summary>
        /// Finds the existing machine by its BIOS serial number rather than by name.
        /// </summary>
        HyperVVirtualMachineResponse AttachToExistingVirtualMachine(string biosSerialNumber, HyperVExtendedParameters extendedParameters, CancellationToken cancellationToken);

        void DeleteVirtualMachine(CancellationToken cancellationToken);

        void RenameVirtualMachine(string newVirtualMachineName, CancellationToken cancellationToken);

        string GetVirtualMachineName(CancellationToken cancellationToken);

        void SetRamMegabytes(ulong ramValue, CancellationToken cancellationToken);

        void SetProcessorCount(ushort processorCount, CancellationToken cancellationToken);

        void SetAssetTag(string assetTag, CancellationToken cancellationToken);

        int GetMaximumProcessorCount(OperatingSystemFamily operatingSystemFamily, CancellationToken cancellationToken);

        void AddNetworkAdapter(string networkAdapterName, CancellationToken cancellationToken);

        void AddDvdDrive(CancellationToken cancellationToken);

        void AddIsoImage(string isoPath, CancellationToken cancellationToken);

        void InsertIntegrationServices(CancellationToken cancellationToken);

        /// <summary>
        /// Returns the disks as strings only; GetVirtualDisksWithSnapshots returns them together
        /// with their snapshots.
        /// </summary>
        IEnumerable<string> GetVirtualDisks(CancellationToken cancellationToken);

        VirtualDiskWithSnapshotsCollection GetVirtualDisksWithSnapshots(CancellationToken cancellationToken);

        void AttachVirtualDisk(string diskPath, VirtualMachineStorageController storageController, CancellationToken cancellationToken);

        void DetachVirtualDisk(string diskPath, CancellationToken cancellationToken);

        int GetSnapshotsCount(CancellationToken cancellationToken);

        bool ExistFile(string path, CancellationToken cancellationToken);

        void DeleteFile(string path, CancellationToken cancellationToken);

        /// <summary>
        /// Returns the session id that TransferData and FinalizeDataTransferSession take, so a
        /// transfer starts here, then sends its buffers, then ends.
        /// </summary>
        Guid InitializeDataTransferSession(string target, CancellationToken cancellationToken);

        /// <summary>
        /// Ends the session with the id from InitializeDataTransferSession, passing deleteData on,
        /// and takes no cancellation token.
        /// </summary>
        void FinalizeDataTransferSession(Guid id, bool deleteData);

        /// <summary>Sends the first count bytes of buffer to the session's target.</summary>
        void TransferData(Guid id, int count, byte[] buffer);

        void RearrangeBootOrder();

        ConfigurationSetupStatus GetConfigurationSetupStatus(CancellationToken cancellationToken);

        void CopyConfigurationFile(string fileName, string remoteFilePath);
    }
}
