using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Virtualization.HyperV
{
    /// <summary>
    /// Asks the Hyper-V agent for a virtual machine session: by location (name, description,
    /// configuration) or, to attach to an existing machine, by BIOS serial number.
    /// </summary>
    [DataContract]
    public class HyperVVirtualMachineRequest
    {
        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string Description { get; set; }

        [DataMember]
        public string Location { get; set; }

        [DataMember]
        public string BiosSerialNumber { get; set; }

        [DataMember]
        public HyperVExtendedParameters ExtendedParameters { get; set; }

        [DataMember]
        public HyperVVirtualMachineConfiguration VirtualMachineConfiguration { get; set; }
    }
}
