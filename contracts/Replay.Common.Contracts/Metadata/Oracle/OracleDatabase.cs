/*
 * Describes a mounted database and holds the lists of its control, data, redo log and archived log
 * files, plus its pluggable databases when it is a container.
 */
using System;
using Replay.Common.Contracts.Metadata.Oracle.Enums;

namespace Replay.Common.Contracts.Metadata.Oracle
{
    /// <summary>
    /// The database an Oracle instance has mounted.
    /// </summary>
    public class OracleDatabase
    {
        public long DatabaseId { get; set; }

        public string DatabaseName { get; set; }

        public DateTime CreatedAt { get; set; }

        public LogMode LogMode { get; set; }

        public DatabaseOpenMode OpenMode { get; set; }

        public bool IsInBackupMode { get; set; }

        /// <summary>
        /// Marks a container database; its pluggable databases are listed in PluggableDatabases.
        /// </summary>
        public bool IsContainer { get; set; }

        public OracleControlFileCollection ControlFiles { get; set; }

        public OracleDataFileCollection DataFiles { get; set; }

        public OracleLogFileCollection LogFiles { get; set; }

        public OracleArchiveLogFileCollection ArchiveLogs { get; set; }

        /// <summary>
        /// A sequence number, the kind OracleArchiveLogFile.SequenceNumber holds.
        /// </summary>
        public long LastLogFileSequenceNumber { get; set; }

        public PluggableDatabaseCollection PluggableDatabases { get; set; }
    }
}
