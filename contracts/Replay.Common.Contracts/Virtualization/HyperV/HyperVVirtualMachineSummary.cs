using System;
using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Virtualization.HyperV
{
    /// <summary>
    /// A virtual machine on a Hyper-V host: ids, name, power state, the guest's host name and
    /// whether its integration services are current, and its cluster owner where it is a role.
    /// </summary>
    [DataContract]
    public class HyperVVirtualMachineSummary
    {
        [DataMember]
        public Guid Id { get; set; }

        [DataMember]
        public Guid VirtualMachineId { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public bool IsPoweredOn { get; set; }

        [DataMember]
        public string HostName { get; set; }

        [DataMember]
        public bool IntegrationServicesOk { get; set; }

        [DataMember]
        public VirtualMachineResourceType ResourceType { get; set; }

        [DataMember]
        public string OwnerNode { get; set; }
    }
}
