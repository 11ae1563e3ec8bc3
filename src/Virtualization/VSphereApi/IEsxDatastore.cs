namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    using System.Diagnostics.CodeAnalysis;

    using Replay.Common.Contracts.Virtualization.ESXi;

    /// <summary>
    /// ESX data store.
    /// </summary>
    [SuppressMessage("Microsoft.Naming", "CA1702:CompoundWordsShouldBeCasedCorrectly", MessageId = "Datastore", Justification = "VMware term")]
    public interface IEsxDatastore : IEsxObject, IManagedObjectReference
    {
        /// <summary>
        /// Gets the free space in bytes.
        /// </summary>
        ulong FreeSpace { get; }

        /// <summary>
        /// Gtes the maximum file size.
        /// </summary>
        ulong MaxFileSize { get; }

        /// <summary>
        /// Gets the capacity in bytes.
        /// </summary>
        ulong Capacity { get; }

        /// <summary>
        /// Gets the type of the disk (SSD or HDD).
        /// </summary>
        string DiskType { get; }

        /// <summary>
        /// Gets the file system type.
        /// </summary>
        EsxDatastoreFileSystemType FileSystemType { get; }

        /// <summary>
        /// Gets value indicating whether the data store is accessible.
        /// </summary>
        bool IsAccessible { get; }

        /// <summary>
        /// Gets or sets the maintenance mode.
        /// </summary>
        DataStoreMaintenanceMode MaintenanceMode { get; set; }

        /// <summary>
        /// Gets the data store browser mor.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1702:CompoundWordsShouldBeCasedCorrectly", MessageId = "Datastore", Justification = "Temp")]
        VimApi.ManagedObjectReference DatastoreBrowser { get; }

        /// <summary>
        /// Gets the summary.
        /// </summary>
        /// <returns>Summary object</returns>
        [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification = "not a property")]
        EsxDatastoreSummary GetSummary();
    }
}
