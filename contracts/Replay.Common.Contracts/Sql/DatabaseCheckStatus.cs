/*
 * Data contract for one database's attachability result; every property is a [DataMember], so all
 * of them travel when the object is serialized inside an InstanceCheckStatus.
 */
using System.Runtime.Serialization;
using WCFClientBase;

namespace Replay.Common.Contracts.Sql
{
    /// <summary>
    /// The attachability check of one database.
    /// </summary>
    [DataContract]
    public class DatabaseCheckStatus
    {
        [DataMember]
        public string DatabaseName { get; set; }

        [DataMember]
        public AttachabilityCheckState State { get; set; }

        [DataMember]
        public string FailureReason { get; set; }

        /// <summary>
        /// Structured form of the failure as a WCFClientBase ServerError, carried next to the
        /// FailureReason text.
        /// </summary>
        [DataMember]
        public ServerError FailureException { get; set; }

        [DataMember]
        public bool IsDatabaseFileMissed { get; set; }

        [DataMember]
        public string SkipReason { get; set; }
    }
}
