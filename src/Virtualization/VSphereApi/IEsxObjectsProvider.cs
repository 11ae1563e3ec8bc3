namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    using System.Diagnostics.CodeAnalysis;

    using VimApi;

    /// <summary>
    /// Provider of ESX objects.
    /// </summary>
    public interface IEsxObjectsProvider
    {
        /// <summary>
        /// Gets all ESX objects.
        /// </summary>
        IEsxObjectsDictionary<EsxObjectBase> AllObjects { get; }

        /// <summary>
        /// Gets ESX datacenters.
        /// </summary>
        IEsxObjectsDictionary<EsxDatacenter> Datacenters { get; }

        /// <summary>
        /// Gets ESX datastores.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1702:CompoundWordsShouldBeCasedCorrectly", MessageId = "Datastores", Justification = "VMware term")]
        IEsxObjectsDictionary<EsxDatastore> Datastores { get; }

        /// <summary>
        /// Gets ESX computer resources.
        /// </summary>
        IEsxObjectsDictionary<EsxComputeResource> ComputeResources { get; }

        /// <summary>
        /// Gets ESX resources pools.
        /// </summary>
        IEsxObjectsDictionary<EsxResourcePool> ResourcePools { get; }

        /// <summary>
        /// Gets ESX computer resources.
        /// </summary>
        IEsxObjectsDictionary<EsxHostSystem> HostSystems { get; }

        /// <summary>
        /// Gets ESX virtual machines.
        /// </summary>
        IEsxObjectsDictionary<EsxVirtualMachine> VirtualMachines { get; }

        /// <summary>
        /// Gets ESX folders.
        /// </summary>
        IEsxObjectsDictionary<EsxFolder> Folders { get; }

        /// <summary>
        /// Gets ESX virtual apps.
        /// </summary>
        IEsxObjectsDictionary<EsxVirtualApp> VirtualApps { get; }

        /// <summary>
        /// Gets the esx identifier of the first ESX object by reference from dictionary, whose esx type name is equal to one of the specified in the list.
        /// </summary>
        /// <param name="startMor">The starting mor.</param>
        /// <param name="esxTypeNames">The list of the esx object type names.</param>
        /// <returns>The esx identifier for the ESX object that has been found.</returns>
        string FindParentIdByEsxTypeName(ManagedObjectReference startMor, params string[] esxTypeNames);
    }
}
