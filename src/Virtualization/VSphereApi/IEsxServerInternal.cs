namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;
    using System.Threading;

    using Replay.Common.Contracts.Virtualization;
    using Replay.Common.Contracts.Virtualization.ESXi;
    using Replay.Common.Contracts.Virtualization.VSphereApi;

    using VimApi;

    /// <summary>
    /// Internal version of ESX server.
    /// </summary>
    public interface IEsxServerInternal : IEsxServer
    {
        /// <summary>
        /// Event that is fired when ESX object is added.
        /// </summary>
        event EventHandler<EsxObjectEventArgs> EsxObjectAdded;

        /// <summary>
        /// Event that is fired when ESX object is updated.
        /// </summary>
        event EventHandler<EsxObjectEventArgs> EsxObjectUpdated;

        /// <summary>
        /// Gets ESX connection.
        /// </summary>
        IEsxConnection Connection { get; }

        /// <summary>
        /// Gets all ESX objects.
        /// </summary>
        IEsxObjectsDictionary<EsxObjectBase> AllObjects { get; }

        /// <summary>
        /// Gtes all data centers.
        /// </summary>
        IEnumerable<IEsxDatacenter> Datacenters { get; }

        /// <summary>
        /// Gets all virtual machines.
        /// </summary>
        IEnumerable<IEsxVirtualMachine> VirtualMachines { get; }

        /// <summary>
        /// Gets all compute resources.
        /// </summary>
        IEnumerable<EsxComputeResource> ComputeResources { get; }

        /// <summary>
        /// Gets all resource pools.
        /// </summary>
        IEnumerable<IEsxResourcePool> ResourcePools { get; }

        /// <summary>
        /// Gets all data stores.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1702:CompoundWordsShouldBeCasedCorrectly", MessageId = "Datastores", Justification = "This is VMware term")]
        IEnumerable<IEsxDatastore> Datastores { get; }

        /// <summary>
        /// Gets all virtual appliances.
        /// </summary>
        IEnumerable<IEsxVirtualApp> VirtualApps { get; }

        /// <summary>
        /// Gets the esx server version.
        /// </summary>
        new Version EsxServerVersion { get; }

        /// <summary>
        /// Gets or sets the server version information.
        /// </summary>
        EsxServerVersionInfo VersionInfo { get; set; }

        /// <summary>
        /// Gets the host systems.
        /// </summary>
        ICollection<HostSystemInfo> HostSystems { get; }

        /// <summary>
        /// Gets the server network info.
        /// </summary>
        HostNetworkInfo ServerNetworkInfo { get; }

        /// <summary>
        /// Gets the server configuration.
        /// </summary>
        EsxServerConfiguration ServerConfiguration { get; }

        /// <summary>
        /// Gets the pbm connection.
        /// </summary>
        IPbmConnection PbmConnection { get; }

        /// <summary>
        /// Gets the unique identifier of the esx server.
        /// </summary>
        string ServerUuid { get; }

        /// <summary>
        /// Gets the server information.
        /// </summary>
        /// <param name="server">IP or FQHN.</param>
        /// <param name="port">Port.</param>
        /// <returns>Server info.</returns>
        EsxServerInfo GetInfo(string server, int port = -1);

        /// <summary>
        /// Connect to the host with the specified credentials.
        /// </summary>
        /// <param name="server">IP or FQHN.</param>
        /// <param name="port">Port.</param>
        /// <param name="userName">User name.</param>
        /// <param name="password">Password.</param>
        void Connect(string server, int port, string userName, string password);

        /// <summary>
        /// Queries wrapper for vim service.
        /// </summary>
        /// <param name="serviceAction">Vim service action.</param>
        void Query(Action<VimService> serviceAction);

        /// <summary>
        /// Queries wrapper for vim service.
        /// </summary>
        /// <typeparam name="T">Query result type.</typeparam>
        /// <param name="serviceAction">Vim service action.</param>
        /// <returns>Result.</returns>
        T Query<T>(Func<VimService, T> serviceAction);

        /// <summary>
        /// Refreshes the metadata.
        /// </summary>
        new void Refresh();

        /// <summary>
        /// Creates new virtual machine.
        /// </summary>
        /// <param name="location">The location.</param>
        /// <param name="parameters">VirtualMachineParameters.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>Created virtual machine.</returns>
        IEsxVirtualMachine CreateVM(EsxVirtualMachineLocation location, VirtualMachineParameters parameters, CancellationToken cancellationToken);

        /// <summary>
        /// Creates a new virtual machine for virtual appliance.
        /// </summary>
        /// <param name="location">The location.</param>
        /// <param name="parameters">VirtualMachineParameters.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>Created virtual machine.</returns>
        IEsxVirtualMachine CreateVMForVirtualAppliance(EsxVirtualMachineLocation location, VirtualMachineParameters parameters, CancellationToken cancellationToken);

        /// <summary>
        /// Updates the virtual machine.
        /// </summary>
        /// <param name="machine">Machine.</param>
        /// <param name="parameters">The parameters.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        /// <returns>Updated machine.</returns>
        IEsxVirtualMachine UpdateVM(IEsxVirtualMachine machine, VirtualMachineParameters parameters, CancellationToken cancellationToken);

        /// <summary>
        /// Finds the virtual machine on the server by the specified location.
        /// </summary>
        /// <param name="location">Location.</param>
        /// <param name="searchInAllResourcePools">The value indicating whether to search in all resource pools, not only in the specified one. Default is <value>true</value>.</param>
        /// <returns>Virtual machine.</returns>
        IEsxVirtualMachine FindVM(EsxVirtualMachineLocation location, bool searchInAllResourcePools = true);

        /// <summary>
        /// Validates the esx virtual machine location via uuid.
        /// </summary>
        /// <param name="location">The virtual machine location.</param>
        void ValidateEsxVirtualMachineLocation(EsxVirtualMachineLocation location);

        /// <summary>
        /// Deletes the virtual machine.
        /// </summary>
        /// <param name="machine">Machine.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        void DeleteVM(IEsxVirtualMachine machine, CancellationToken cancellationToken);

        /// <summary>
        /// Determines whether virtual machine exists.
        /// </summary>
        /// <param name="location">The location.</param>
        /// <returns><value>true</value> if virtual machine exists, otherwise <value>false</value>.</returns>
        bool VMExists(EsxVirtualMachineLocation location);

        /// <summary>
        /// Finds the host system by the name or address.
        /// </summary>
        /// <param name="hostNameOrAddress">The host name or address.</param>
        /// <returns>The Esx host system or null otherwise.</returns>
        IEsxHostSystem FindHostSystem(string hostNameOrAddress);

        /// <summary>
        /// Gets the esx folder by the identifier of the esx datacenter and path.
        /// </summary>
        /// <param name="datacenterId">The esx datacenter identifier.</param>
        /// <param name="path">The esx folder path.</param>
        /// <param name="searchById">Flag that indicates if search should be made by folder id.</param>
        /// <returns>The esx folder if found or null otherwise.</returns>
        IEsxFolder FindFolderForDatacenter(string datacenterId, string path, bool searchById = false);

        /// <summary>
        /// Reload task that obtains static properties of the managed object.
        /// </summary>
        /// <param name="collector">The property collector reference.</param>
        /// <param name="objRef">The message reference of managed object.</param>
        /// <param name="properties">Properties.</param>
        /// <returns>Object content collection.</returns>
        ObjectContent[] GetObjectProperties(ManagedObjectReference collector, ManagedObjectReference objRef, string[] properties);

        /// <summary>
        /// Returns the value of the dynamic property.
        /// </summary>
        /// <param name="morRef">The reference for target object.</param>
        /// <param name="propertyName">The property name.</param>
        /// <returns>Value of property.</returns>
        object GetDynamicProperty(ManagedObjectReference morRef, string propertyName);

        /// <summary>
        /// Waits for tasks from the specified entity to complete.
        /// </summary>
        /// <param name="entityReference">Entity reference.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        void WaitForRunningTasks(ManagedObjectReference entityReference, CancellationToken cancellationToken);

        /// <summary>
        /// Waits for task completion.
        /// </summary>
        /// <param name="task">Task reference.</param>
        /// <param name="callback">Progress callback.</param>
        void WaitForTaskCompletion(ManagedObjectReference task, Action<int, int> callback = null);

        /// <summary>
        /// Waits for task completion.
        /// </summary>
        /// <param name="task">Task reference.</param>
        /// <param name="callback">Progress callback.</param>
        /// <param name="cancellationToken">The cancellation token.</param>
        void WaitForTaskCompletion(ManagedObjectReference task, Action<int, int> callback, CancellationToken cancellationToken);

        /// <summary>
        /// Gets summaries with tags for virtual machines with the specified parent identifiers.
        /// </summary>
        /// <param name="parentIds">Parent identifiers.</param>
        /// <param name="isAvailableOnly">Determine if only agent accessible virtual machines should be returned.</param>
        /// <returns>Virtual machine summaries.</returns>
        IEnumerable<EsxVirtualMachineSummary> GetVirtualMachineSummaries(ICollection<string> parentIds, bool isAvailableOnly);

        /// <summary>
        /// Gets ESX objects of inventory with the specified view kind with the specified parent identifiers.
        /// </summary>
        /// <param name="parentObjectId">Parent object identifier.</param>
        /// <param name="viewKind">The inventory view kind.</param>
        /// <returns>The ESX object of inventory.</returns>
        IEnumerable<IEsxObject> GetEsxObjectChildren(string parentObjectId, InventoryViewKind viewKind);

        /// <summary>
        /// Gets URI for ESX object.
        /// </summary>
        /// <param name="esxObject">ESX object.</param>
        /// <returns>URI for ESX object.</returns>
        Uri GetEsxObjectUri(IEsxObject esxObject);

        /// <summary>
        /// Answers virtual machine question.
        /// </summary>
        /// <param name="virtualMachine">Virtual machine.</param>
        /// <param name="questionId">The question id.</param>
        /// <param name="answer">The question answer.</param>
        void AnswerQuestion(ManagedObjectReference virtualMachine, string questionId, string answer);

        /// <summary>
        /// Sets the value in cache.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <param name="value">The value.</param>
        void SetCachedValue(string key, object value);

        /// <summary>
        /// Gets the cached value.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <returns>Cached value.</returns>
        object GetCachedValue(string key);

        /// <summary>
        /// Removes the value from cache.
        /// </summary>
        /// <param name="key">The key.</param>
        void RemoveCachedValue(string key);

        /// <summary>
        /// Determines whether the specified key exists in cache or not.
        /// </summary>
        /// <param name="key">The key.</param>
        /// <returns>True if key exists, otherwise false.</returns>
        bool IsCacheContains(string key);

        /// <summary>
        /// Detaches remaining virtual disks from current virtual machine
        /// </summary>
        /// <param name="cancellationToken">Cancellation token</param>
        void DetachRemainingVirtualDisksFromCurrentVirtualMachine(CancellationToken cancellationToken);

        /// <summary>
        /// Queries data store files
        /// </summary>
        /// <param name="datacenterId">Id of the datacenter</param>
        /// <param name="computeResourceId">Id of the compute resource</param>
        /// <param name="dataStoreId">Id of the data store</param>
        /// <param name="path">Folder to search</param>
        /// <param name="patterns">Search patterns</param>
        /// <returns>Query file locations</returns>
        IEnumerable<EsxFileLocation> QueryDataStoreFiles(string datacenterId, string computeResourceId, string dataStoreId, string path, string[] patterns);

        /// <summary>
        /// Queries data store files
        /// </summary>
        /// <param name="datacenterId">Id of the datacenter</param>
        /// <param name="computeResourceId">Id of the compute resource</param>
        /// <param name="dataStoreId">Id of the data store</param>
        /// <param name="path">Folder to search</param>
        /// <param name="patterns">Search patterns</param>
        /// <returns>Query file locations with details</returns>
        IEnumerable<EsxFileLocation> QueryDataStoreFilesWithDetails(string datacenterId, string computeResourceId, string dataStoreId, string path, string[] patterns);

        /// <summary>
        /// Validates the license.
        /// </summary>
        /// <exception cref="ServerLicenseException">
        /// License has been expired
        /// or
        /// No license exists on server.
        /// </exception>
        void ValidateLicense();

        /// <summary>
        /// Stops updating esx objects
        /// </summary>
        void StopUpdating();
    }
}
