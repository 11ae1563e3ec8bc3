namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;

    using Replay.Common.Contracts.Virtualization.ESXi;

    /// <summary>
    /// ESX datacenter.
    /// </summary>
    public interface IEsxDatacenter : IEsxObject, IManagedObjectReference
    {
        /// <summary>
        /// Gets the compute resources.
        /// </summary>
        IEnumerable<IEsxComputeResource> ComputeResources { get; }

        /// <summary>
        /// Gets the virtual machine folder reference.
        /// </summary>
        VimApi.ManagedObjectReference VmFolderReference { get; }

        /// <summary>
        /// Gets the virtual machine folder.
        /// </summary>
        IEsxFolder VmFolder { get; }

        /// <summary>
        /// Gets the full name.
        /// </summary>
        string FullName { get; }

        /// <summary>
        /// Gets the ESX folder by its esx identifier.
        /// </summary>
        /// <param name="id">The esx folder identifier.</param>
        /// <returns>The found esx folder.</returns>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "not a property")]
        IEsxFolder GetFolderById(string id);

        /// <summary>
        /// Gets the summary.
        /// </summary>
        /// <returns>Summary object</returns>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "not a property")]
        EsxDatacenterSummary GetSummary();
    }
}
