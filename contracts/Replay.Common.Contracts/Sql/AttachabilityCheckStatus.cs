using System.Collections.ObjectModel;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Sql
{
    /// <summary>
    /// The state of an attachability check run and of each instance it checks.
    /// </summary>
    [DataContract]
    public class AttachabilityCheckStatus
    {
        [DataMember]
        public AttachabilityCheckState State { get; set; }

        [DataMember]
        public Collection<InstanceCheckStatus> Instances { get; set; } = new Collection<InstanceCheckStatus>();
    }
}
