namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Threading;

    using Replay.Common.Contracts.Metadata;
    using Replay.Common.Contracts.Metadata.Network;
    using Replay.Common.Contracts.Metadata.Storage;
    using Replay.Common.Contracts.ShadowCopy;
    using Replay.Common.Contracts.Virtualization;
    using Replay.Common.Contracts.Virtualization.ESXi;
    using Replay.Common.Contracts.Virtualization.VSphereApi;
    using Replay.Common.Implementation.Virtualization.VddkApi;

    using VimApi;

    /// <summary>
    /// ESX virtual machine.
    /// </summary>
    public interface IEsxVirtualMachine : IEsxObject
    {
        /// <summary>
        /// Gets a 128-bit SMBIOS UUID of a virtual machine represented as a base-16 string of hexadecimal digits.
        /// Use this UUID each time a VM is powered on. This UUID is assigned by VMWare upon VM creation.
        /// </summary>
        string Uuid { get; }

        /// <summary>
        /// Gets the MOR.
        /// </summary>
        VimApi.ManagedObjectReference Mor { get; }

        /// <summary>
        /// Gets a value indicating whether VM is in a consolidation needed state.
        /// </summary>
        bool IsConsolidationNeeded { get; }

        /// <summary>
        /// Gets value indicating whether the machine is orphaned or not.
        /// </summary>
        bool IsOrphaned { get; }

        /// <summary>
        /// Gets value indicating whether the machine supports log truncation.
        /// </summary>
        bool IsLogTruncationSupported { get; }

        /// <summary>
        /// Gets resource pool identifier.
        /// </summary>
        string ResourcePoolId { get; }

        /// <summary>
        /// Gets virtual app identifier.
        /// </summary>
        string VirtualAppId { get; }

        /// <summary>
        /// Gets folder identifier.
        /// </summary>
        string FolderId { get; }

        /// <summary>
        /// Gets network adapters.
        /// </summary>
        NetworkAdapterCollection NetworkAdapters { get; }

        /// <summary>
        /// Gets the configuration.
        /// </summary>
        EsxVirtualMachineConfiguration Configuration { get; }

        /// <summary>
        /// Gets the extra configuration.
        /// </summary>
        IDictionary<string, object> ExtraConfiguration { get; }

        /// <summary>
        /// Gets the location.
        /// </summary>
        EsxVirtualMachineLocation Location { get; }

        /// <summary>
        /// Gets the compute resource which virtual machine belongs to.
        /// </summary>
        IEsxComputeResource ComputeResource { get; }

        /// <summary>
        /// Gets the runtime information.
        /// </summary>
        VimApi.VirtualMachineRuntimeInfo RuntimeInfo { get; }

        /// <summary>
        /// Gets the host system.
        /// </summary>
        IEsxHostSystem HostSystem { get; }

        /// <summary>
        /// Gets the configuration setup status of the virtual machine.
        /// </summary>
        ConfigurationSetupStatus ConfigurationSetupStatus { get; }

        /// <summary>
        /// Gets the PBM profiles.
        /// </summary>
        /// <param name="esxVirtualDisks">ESX virtual disks.</param>
        /// <returns>Storage profile collection.</returns>
        PbmObjectStorageProfileCollection GetPbmProfiles(IEnumerable<VimApi.VirtualDisk> esxVirtualDisks);

        /// <summary>
        /// Gets the summary.
        /// </summary>
        /// <param name="forceCacheUpdate">Value indicating if cache has to be updated.</param>
        /// <returns>Summary object.</returns>
        EsxVirtualMachineSummary GetSummary(bool forceCacheUpdate = false);

        /// <summary>
        /// Gets the short summary of the virtual machine.
        /// </summary>
        /// <returns>The shorten summary of virtual machine.</returns>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "not a property")]
        EsxVirtualMachineSummary GetShortSummary();

        /// <summary>
        /// Gets guest information.
        /// </summary>
        /// <param name="forceCacheUpdate">Value indicating if cache has to be updated.</param>
        /// <returns>Guest info.</returns>
        VimApi.GuestInfo GetGuestInfo(bool forceCacheUpdate = false);

        /// <summary>
        /// Gets the data-center.
        /// </summary>
        /// <returns>The data-center</returns>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "not a property")]
        IEsxDatacenter GetDatacenter();

        /// <summary>
        /// Power on esx virtual machine.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        void PowerOn(CancellationToken cancellationToken);

        /// <summary>
        /// Gets the power state.
        /// </summary>
        /// <returns>Power State.</returns>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "not a property")]
        Replay.Common.Contracts.Virtualization.VirtualMachinePowerState GetPowerState();

        /// <summary>
        /// Asynchronous power on operation.
        /// </summary>
        void StartPowerOn();

        /// <summary>
        /// Determines whether virtual machine is powered on.
        /// </summary>
        /// <returns><view>true</view> in case of having power on state, otherwise <view>false</view>.</returns>
        bool IsPoweredOn();

        /// <summary>
        /// Shuts down a powered on virtual machine.
        /// </summary>
        /// <param name="powerOffAfterTimeout">Time in milliseconds before powering the machine off if guest OS shutdown has failed.</param>
        /// <param name="cancellationToken">Allows to abort operation at any time.</param>
        void Shutdown(TimeSpan powerOffAfterTimeout, CancellationToken cancellationToken);

        /// <summary>
        /// Loads extra configuration field by its key from esx virtual machine.
        /// </summary>
        /// <param name="key">Extra configuration key.</param>
        /// <returns>Extra configuration field value.</returns>
        object LoadExtraConfigurationField(string key);

        /// <summary>
        /// Saves extra configuration fields.
        /// </summary>
        /// <param name="fields">Collection of key-value pairs.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        void SaveExtraConfigurationFields(IDictionary<string, object> fields, CancellationToken cancellationToken);

        /// <summary>
        /// Creates snapshot for VM.
        /// </summary>
        /// <param name="snapshotName">Snapshot name.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <param name="quiesce">if set to <c>true</c> [quiesce].</param>
        /// <param name="shadowCopyType">Type of the shadow copy.</param>
        void CreateSnapshot(string snapshotName, CancellationToken cancellationToken, bool quiesce = false, ShadowCopyType shadowCopyType = ShadowCopyType.Copy);

        /// <summary>
        /// Gets the snapshots.
        /// </summary>
        /// <returns>Array of snapshots.</returns>
        EsxVirtualMachineSnapshot[] GetSnapshots();

        /// <summary>
        /// Returns all snapshot names in order: first snapshot creation date {asc}.
        /// </summary>
        /// <returns>Snapshots names.</returns>
        string[] GetSnapshotNames();

        /// <summary>
        /// Gets the config information for specified snapshot.
        /// </summary>
        /// <param name="snap">Snapshot.</param>
        /// <returns>Snapshot config information.</returns>
        VimApi.VirtualMachineConfigInfo GetSnapshotConfigInfo(EsxVirtualMachineSnapshot snap);

        /// <summary>
        /// Removes all snapshots.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        void RemoveAllSnapshots(CancellationToken cancellationToken);

        /// <summary>
        /// Removes the snapshot by name.
        /// </summary>
        /// <param name="snapshotName">Snapshot name.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        void RemoveSnapshot(string snapshotName, CancellationToken cancellationToken);

        /// <summary>
        /// Reverts to the snapshot, specified by its name.
        /// </summary>
        /// <param name="snapshotName">The snapshot name.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        void RevertSnapshot(string snapshotName, CancellationToken cancellationToken);

        /// <summary>
        /// Reverts to the current snapshot.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        void RevertCurrentSnapshot(CancellationToken cancellationToken);

        /// <summary>
        /// Reconfigure virtual machine.
        /// </summary>
        /// <param name="virtualMachineConfigSpec">Virtual machine config spec.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        void Reconfig(VirtualMachineConfigSpec virtualMachineConfigSpec, CancellationToken cancellationToken);

        /// <summary>
        /// Consolidates disks.
        /// </summary>
        /// <param name="callback">The progress callback.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        void ConsolidateDisks(Action<int, int> callback, CancellationToken cancellationToken);

        /// <summary>
        /// Queries the changed disk areas.
        /// </summary>
        /// <param name="virtualMachineSnapshot">Snapshot.</param>
        /// <param name="virtualDisk">Virtual disk.</param>
        /// <param name="startOffset">Start offset.</param>
        /// <param name="changeId">The change id.</param>
        /// <returns>The disk change info.</returns>
        /// <exception cref="ArgumentOutOfRangeException">Unsuccessful.</exception>
        DiskChangeInfo QueryChangedDiskAreas(EsxVirtualMachineSnapshot virtualMachineSnapshot, VimApi.VirtualDisk virtualDisk, ulong startOffset, string changeId);

        /// <summary>
        /// Deletes change tracking filed from disk.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        void DeleteChangeTrackingFiles(CancellationToken cancellationToken);

        /// <summary>
        /// Adds disk to virtual machine.
        /// </summary>
        /// <param name="diskName">Disk name.</param>
        /// <param name="capacityBytes">Capacity in bytes.</param>
        /// <param name="dataStoreId">Data store id.</param>
        /// <param name="preallocate">Preallocate disk.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <param name="busType">Value indicating thebus type.</param>
        /// <param name="storageProfileId">The unique id of the storage profile.</param>
        void AddDisk(string diskName, ulong capacityBytes, string dataStoreId, bool preallocate, CancellationToken cancellationToken, StorageBusType busType = StorageBusType.IDE, string storageProfileId = null);

        /// <summary>
        /// Deletes disk from virtual machine.
        /// </summary>
        /// <param name="diskName">Disk name.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        void DeleteDisk(string diskName, CancellationToken cancellationToken);

        /// <summary>
        /// Attaches disks.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <param name="disks">Disks to attach.</param>
        void AttachDisks(CancellationToken cancellationToken, params VimApi.VirtualDisk[] disks);

        /// <summary>
        /// Attaches existing disks identified by their file names.
        /// </summary>
        /// <param name="diskFileNames">Disk file names to attach.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        void AttachExistingDisks(IEnumerable<string> diskFileNames, CancellationToken cancellationToken);

        /// <summary>
        /// Detaches disks.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <param name="disks">Disks to detach.</param>
        void DetachDisks(CancellationToken cancellationToken, params VimApi.VirtualDisk[] disks);

        /// <summary>
        /// Sets the memory configuration.
        /// </summary>
        /// <param name="memoryMegabytes">The memory megabytes.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        void SetMemoryConfiguration(long memoryMegabytes, CancellationToken cancellationToken);

        /// <summary>
        /// Gets the storage information.
        /// </summary>
        /// <returns>Esx storage info object.</returns>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "not a property")]
        EsxStorageInfo GetStorageInfo();

        /// <summary>
        /// Gets the data store.
        /// </summary>
        /// <returns>Data store.</returns>
        [SuppressMessage("Microsoft.Naming", "CA1702:CompoundWordsShouldBeCasedCorrectly", MessageId = "Datastore", Justification = "Term is correct")]
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "not a property")]
        IEsxDatastore GetDatastore();

        /// <summary>
        /// Gets disk names and paths for the virtual machine.
        /// </summary>
        /// <returns>Dictionary for disk names and paths</returns>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "Not appropriate.")]
        EsxVirtualMachineFiles GetDiskNamesAndPaths();

        /// <summary>
        /// Enables the change block tracking.
        /// </summary>
        /// <param name="cancellationToken">The cancellation token.</param>
        void EnableChangeBlockTracking(CancellationToken cancellationToken);

        /// <summary>
        /// Adds network adapter.
        /// </summary>
        /// <param name="targetSwitchName">Name of the switch.</param>
        /// <param name="cancellationToken">Cancellation token.</param>
        void AddNetworkAdapter(string targetSwitchName, CancellationToken cancellationToken);

        /// <summary>
        /// Sets the PBM profiles.
        /// </summary>
        /// <param name="storageProfiles">The storage profiles.</param>
        /// <param name="virtualDisks">The VMware virtual disks.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        void SetPbmProfiles(PbmObjectStorageProfileCollection storageProfiles, IEnumerable<VimApi.VirtualDisk> virtualDisks, CancellationToken cancellationToken);

        /// <summary>
        /// Updates Extra Config field with the CS.
        /// </summary>
        /// <param name="configurationSetupStatus">The configuration setup status.</param>
        void UpdateConfigurationSetupStatus(ConfigurationSetupStatus configurationSetupStatus);
    }
}
