using System.Collections.ObjectModel;
using System.Runtime.Serialization;
using WCFClientBase;

namespace Replay.Common.Contracts.Sql
{
    /// <summary>
    /// The attachability check of one SQL Server instance and of its databases.
    /// </summary>
    [DataContract]
    public class InstanceCheckStatus
    {
        [DataMember]
        public string InstanceName { get; set; }

        [DataMember]
        public AttachabilityCheckState State { get; set; }

        [DataMember]
        public string FailureReason { get; set; }

        [DataMember]
        public ServerError FailureException { get; set; }

        [DataMember]
        public Collection<DatabaseCheckStatus> Databases { get; set; } = new Collection<DatabaseCheckStatus>();
    }
}
