namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    using System.Diagnostics.CodeAnalysis;

    using Replay.Common.Contracts.Virtualization.ESXi;

    /// <summary>
    /// ESX virtual app.
    /// </summary>
    public interface IEsxVirtualApp : IEsxObject, IManagedObjectReference
    {
        /// <summary>
        /// Gets compute resource id.
        /// </summary>
        string ComputeResourceId { get; }

        /// <summary>
        /// Gets the summary.
        /// </summary>
        /// <returns>ESX virtual machine summary.</returns>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "not a property")]
        EsxVirtualAppSummary GetSummary();
    }
}
