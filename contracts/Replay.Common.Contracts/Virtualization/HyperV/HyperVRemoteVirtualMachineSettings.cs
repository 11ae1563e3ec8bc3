using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Virtualization.HyperV
{
    /// <summary>
    /// Where an existing machine the agent attached to lives, and its name.
    /// </summary>
    [DataContract]
    public class HyperVRemoteVirtualMachineSettings
    {
        [DataMember]
        public string Location { get; set; }

        [DataMember]
        public string Name { get; set; }
    }
}
