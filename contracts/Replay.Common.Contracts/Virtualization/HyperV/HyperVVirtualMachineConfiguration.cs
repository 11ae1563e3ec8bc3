using System.Runtime.Serialization;

namespace Replay.Common.Contracts.Virtualization.HyperV
{
    /// <summary>
    /// Exported configuration files to create a machine from, and the checkpoint type to give it.
    /// </summary>
    [DataContract]
    public class HyperVVirtualMachineConfiguration
    {
        public HyperVVirtualMachineConfiguration()
        {
            ConfigurationFiles = new VirtualMachineConfigurationFileCollection();
        }

        [DataMember]
        public UserSnapshotType SnapshotsType { get; set; }

        [DataMember]
        public VirtualMachineConfigurationFileCollection ConfigurationFiles { get; set; }
    }
}
