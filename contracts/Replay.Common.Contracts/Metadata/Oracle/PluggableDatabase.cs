/*
 * Describes one pluggable database of a container, with its ids, status, open mode and the numbers
 * of its files.
 */
using System.Collections.ObjectModel;
using Replay.Common.Contracts.Metadata.Oracle.Enums;

namespace Replay.Common.Contracts.Metadata.Oracle
{
    /// <summary>
    /// A pluggable database of an Oracle container database.
    /// </summary>
    public class PluggableDatabase
    {
        public long PluggableDatabaseContainerId { get; set; }

        public string DatabaseName { get; set; }

        public long DatabaseId { get; set; }

        public long ContainerUniqueId { get; set; }

        public string DatabaseGuid { get; set; }

        public PluggableDatabaseStatus Status { get; set; }

        public long PluggableDatabaseVersionNumber { get; set; }

        public DatabaseOpenMode OpenMode { get; set; }

        public bool IsSeed { get; set; }

        /// <summary>
        /// Starts empty, not null; entries are file numbers of the kind OracleDataFile.FileId
        /// holds.
        /// </summary>
        public Collection<int> DatabaseFileIds { get; set; } = new Collection<int>();
    }
}
