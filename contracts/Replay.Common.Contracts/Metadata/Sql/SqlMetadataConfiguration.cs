using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Metadata.Sql
{
    /// <summary>
    /// Settings of the SQL metadata services: connection timeouts, pooling, and whether the
    /// metadata is read with one SQL query instead of SMO objects.
    /// </summary>
    [DataContract]
    public class SqlMetadataConfiguration
    {
        [DataMember]
        public TimeSpan ConnectionTimeout { get; set; } = TimeSpan.FromSeconds(15);

        [DataMember]
        public TimeSpan ExecutionTimeout { get; set; } = TimeSpan.FromMinutes(10);

        /// <summary>
        /// How long a statement waits for a lock; negative waits without limit (SQL Server's
        /// LOCK_TIMEOUT -1).
        /// </summary>
        [DataMember]
        public TimeSpan SqlDatabaseLockTimeout { get; set; } = TimeSpan.FromSeconds(-1);

        [DataMember]
        public bool UseCurrentIdentityForWindowsAuthentication { get; set; }

        [DataMember]
        public bool NonPooledConnection { get; set; }

        [DataMember]
        public bool UseSqlQuery { get; set; }
    }
}
