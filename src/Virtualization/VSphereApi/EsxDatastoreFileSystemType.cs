namespace Replay.Common.Implementation.Virtualization.VSphereApi
{
    using System.Diagnostics.CodeAnalysis;

    /// <summary>
    /// Represents the ESX server datastore type of file system.
    /// </summary>
    [SuppressMessage("Microsoft.Naming", "CA1702:CompoundWordsShouldBeCasedCorrectly", MessageId = "Datastore", Justification = "VMware term")]
    public enum EsxDatastoreFileSystemType
    {
        /// <summary>
        /// Unknown type (virtual server).
        /// </summary>
        Unknown,

        /// <summary>
        /// Virtual machine file system.
        /// </summary>
        Vmfs,

        /// <summary>
        /// Network file system.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Nfs", Justification = "Network file system")]
        Nfs,

        /// <summary>
        /// Common Internet file system.
        /// </summary>
        [SuppressMessage("Microsoft.Naming", "CA1704:IdentifiersShouldBeSpelledCorrectly", MessageId = "Cifs", Justification = "Common Internet file system")]
        Cifs
    }
}
