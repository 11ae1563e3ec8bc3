namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;

    using Replay.Common.Contracts.Virtualization.ESXi;

    /// <summary>
    /// ESX resource pool.
    /// </summary>
    public interface IEsxResourcePool : IEsxObject, IManagedObjectReference
    {
        /// <summary>
        /// Gets compute resource id.
        /// </summary>
        string ComputeResourceId { get; }

        /// <summary>
        /// Gets the path.
        /// </summary>
        string Path { get; }

        /// <summary>
        /// Gets the virtual machines into this resource pool.
        /// </summary>
        IEnumerable<IEsxVirtualMachine> VirtualMachines { get; }

        /// <summary>
        /// Gets the summary.
        /// </summary>
        /// <returns>Summary object</returns>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "not a property")]
        EsxResourcePoolSummary GetSummary();
    }
}
