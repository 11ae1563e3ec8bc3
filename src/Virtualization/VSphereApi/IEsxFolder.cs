namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    using System.Collections.Generic;
    using System.Diagnostics.CodeAnalysis;

    using Replay.Common.Contracts.Virtualization.ESXi;

    /// <summary>
    /// Esx folder.
    /// </summary>
    public interface IEsxFolder : IEsxObject
    {
        /// <summary>
        /// Gets the MOR.
        /// </summary>
        VimApi.ManagedObjectReference Mor { get; }

        /// <summary>
        /// Gets the folders.
        /// </summary>
        IEnumerable<IEsxFolder> Folders { get; }

        /// <summary>
        /// Gets the summary.
        /// </summary>
        /// <returns>Summary object</returns>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "not a property")]
        EsxFolderSummary GetSummary();
    }
}
