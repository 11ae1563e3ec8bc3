namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;

    using Replay.Common.Contracts.Virtualization.ESXi;

    /// <summary>
    /// ESX compute resource.
    /// </summary>
    public interface IEsxComputeResource : IEsxObject, IManagedObjectReference
    {
        /// <summary>
        /// Gets the datastores.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1702:CompoundWordsShouldBeCasedCorrectly", MessageId = "Datastores", Justification = "VMware term")]
        IEnumerable<IEsxDatastore> Datastores { get; }

        /// <summary>
        /// Gets the resource pools.
        /// </summary>
        IEnumerable<IEsxResourcePool> ResourcePools { get; }

        /// <summary>
        /// Gets the host systems.
        /// </summary>
        IEnumerable<IEsxHostSystem> HostSystems { get; }

        /// <summary>
        /// Gets the backing physical devices.
        /// </summary>
        /// <returns>Config target</returns>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "not a property")]
        VimApi.ConfigTarget GetBackingPhysicalDevices();

        /// <summary>
        /// Gets the supported virtual devices.
        /// </summary>
        /// <returns>Virtual devices list.</returns>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "not a property")]
        IEnumerable<VimApi.VirtualDevice> GetSupportedVirtualDevices();

        /// <summary>
        /// Gets the summary.
        /// </summary>
        /// <returns>Summary object</returns>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "not a property")]
        EsxComputeResourceSummary GetSummary();
    }
}
