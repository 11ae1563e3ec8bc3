using System.Runtime.Serialization;
using Replay.Common.Contracts.Virtualization.HyperV;

namespace Replay.Common.Contracts.Virtualization
{
    /// <summary>
    /// A configuration file of the source machine's hypervisor, to create the target from.
    /// </summary>
    [DataContract]
    [KnownType(typeof(HyperVVirtualMachineConfigurationFile))]
    public class VirtualMachineConfigurationFile
    {
        [DataMember]
        public string FileName { get; set; }

        [DataMember]
        public byte[] Data { get; set; }
    }
}
